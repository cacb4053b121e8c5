namespace TelegramClient.Translation
{
    /// <summary>
    /// The API key of one translation platform.
    /// </summary>
    public sealed class TranslationCredential
    {
        public TranslationProvider Provider { get; set; }

        public string ApiKey { get; set; } = string.Empty;
    }
}
