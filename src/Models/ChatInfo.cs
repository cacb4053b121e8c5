/*
 * Holds one entry of the chat list; IsGroup and CategoryName are computed from Category on each
 * read.
 */
namespace TelegramClient.Models
{
    public sealed class ChatInfo
    {
        public long ChatId { get; set; }

        public string Title { get; set; } = "";

        public ChatCategory Category { get; set; }

        public TdLib.TdApi.Chat? Chat { get; set; }

        public string? AvatarPath { get; set; }

        public int UnreadCount { get; set; }

        public bool IsGroup => Category == ChatCategory.Group;

        /// <summary>
        /// Any category other than the three named shows as 其他.
        /// </summary>
        public string CategoryName => Category switch
        {
            ChatCategory.Private => "私聊",
            ChatCategory.Group => "群组",
            ChatCategory.Channel => "频道",
            _ => "其他"
        };
    }
}
