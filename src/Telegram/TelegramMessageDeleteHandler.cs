/*
 * Checks that the session and message are present and that the ids are non-zero, then deletes the
 * message through a TelegramMessageService for that session, passing revoke through unchanged.
 */
using TelegramClient.Models;

namespace TelegramClient.Telegram
{
    public sealed class TelegramMessageDeleteHandler
    {
        public async Task DeleteAsync(
            TelegramAccountSession session,
            MessageInfo message,
            bool revoke)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // A zero id is rejected before any request is sent.
            if (message.ChatId == 0)
                throw new ArgumentException(
                    "消息 ChatId 无效。",
                    nameof(message));

            if (message.MessageId == 0)
                throw new ArgumentException(
                    "消息 MessageId 无效。",
                    nameof(message));

            // A new service is built on each call, so the handler keeps no state and one instance
            // can serve any session.
            var messageService = new TelegramMessageService(session);

            await messageService.DeleteMessageAsync(
                message.ChatId,
                message.MessageId,
                revoke);
        }
    }
}
