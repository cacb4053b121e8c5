using TdLib;
using TelegramClient.Models;

namespace TelegramClient.Telegram
{
    public partial class TelegramAccountSession
    {
        /// <summary>
        /// Null keeps the chat out of the list: secret chats, and any chat type the tabs have no
        /// place for.
        /// </summary>
        private static ChatCategory? GetChatCategory(TdApi.Chat chat)
        {
            return chat?.Type switch
            {
                TdApi.ChatType.ChatTypePrivate => ChatCategory.Private,
                TdApi.ChatType.ChatTypeBasicGroup => ChatCategory.Group,
                TdApi.ChatType.ChatTypeSupergroup supergroup =>
                    supergroup.IsChannel ? ChatCategory.Channel : ChatCategory.Group,
                _ => null
            };
        }
    }
}
