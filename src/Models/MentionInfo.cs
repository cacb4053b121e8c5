namespace TelegramClient.Models
{
    /// <summary>
    /// A mention of a user inside a message text; Offset and Length are string indices, and Offset
    /// is shifted while the text around it is edited.
    /// </summary>
    public sealed class MentionInfo
    {
        public long UserId { get; set; }

        public string Text { get; set; } = "";

        public int Offset { get; set; }

        public int Length { get; set; }

        public string Username { get; set; } = "";
    }
}
