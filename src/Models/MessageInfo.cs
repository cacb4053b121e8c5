namespace TelegramClient.Models
{
    /// <summary>
    /// One message as the chat view shows it. The same instance is shared by the chat service,
    /// its bubble and the reply and edit state, so changes written into it are seen by all of them.
    /// </summary>
    public sealed class MessageInfo
    {
        public long MessageId { get; set; }

        public long ChatId { get; set; }

        public string Text { get; set; } = "";

        public DateTime DateTime { get; set; }

        public bool IsOutgoing { get; set; }

        public bool IsEdited { get; set; }

        public bool IsText { get; set; }

        public bool IsPhoto { get; set; }

        public bool IsVideo { get; set; }

        public bool IsVoiceNote { get; set; }

        public bool IsDocument { get; set; }

        public bool IsSticker { get; set; }

        public bool IsAnimatedEmoji { get; set; }

        /// <summary>
        /// Kept apart from ReplyToMessageId: a reply whose original is in another chat or unknown
        /// still shows its header, with no id to scroll to.
        /// </summary>
        public bool IsReply { get; set; }

        public long ReplyToMessageId { get; set; }

        public string? ReplyToSenderName { get; set; }

        public string? ReplyToText { get; set; }

        public long SenderUserId { get; set; }

        public string? SenderDisplayName { get; set; }

        public string? MediaFilePath { get; set; }

        public string MediaFileName { get; set; } = "";

        public long MediaFileSize { get; set; }

        public string? MediaMimeType { get; set; }

        public int MediaWidth { get; set; }

        public int MediaHeight { get; set; }

        public int MediaDuration { get; set; }

        public int MediaFileId { get; set; }

        /// <summary>
        /// Read from the disk each time, so a download that fills MediaFilePath later is seen.
        /// </summary>
        public bool IsMediaDownloaded =>
            !string.IsNullOrWhiteSpace(MediaFilePath)
            && System.IO.File.Exists(MediaFilePath);

        public TdLib.TdApi.Message? SourceMessage { get; set; }
    }
}
