namespace TelegramClient.Translation
{
    /// <summary>
    /// One stored translation of a message. IsSelf marks the sender's own snapshot (the text typed
    /// and the translation sent); otherwise it is the translation of a received message. Edits add
    /// a new record, so the latest one for a message wins.
    /// </summary>
    public sealed class TranslationRecord
    {
        public long ChatId { get; set; }

        public long MessageId { get; set; }

        public bool IsSelf { get; set; }

        public string? SourceText { get; set; }

        public string? TranslatedText { get; set; }

        public string? TargetLanguage { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>"self" when deleted from this client, "unknown" when the deletion came from TDLib.</summary>
        public string? DeletedBy { get; set; }
    }
}
