namespace TelegramClient.Models
{
    /// <summary>
    /// One chat's translation settings. Both directions are off until the user turns them on;
    /// the target languages are language tags from SupportedLanguages.
    /// </summary>
    public sealed class ChatLanguageInfo
    {
        public long ChatId { get; set; }

        public bool ReceiveTranslationEnabled { get; set; }

        public string ReceiveTargetLanguage { get; set; } = "zh-CN";

        public bool SendTranslationEnabled { get; set; }

        public string SendTargetLanguage { get; set; } = "en";
    }
}
