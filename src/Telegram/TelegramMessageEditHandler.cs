/*
 * Allows an edit only for an outgoing text message with non-blank new text. It then sends the
 * trimmed text through a TelegramMessageService built for the given session and returns the edited
 * Message from that call.
 */
using static TdLib.TdApi;
using Message = TdLib.TdApi.Message;
using TelegramClient.Models;

namespace TelegramClient.Telegram
{
    public sealed class TelegramMessageEditHandler
    {
        public async Task<Message> EditAsync(
            TelegramAccountSession session,
            MessageInfo message,
            string text)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            if (message == null)
                throw new ArgumentNullException(nameof(message));

            if (message.ChatId == 0)
                throw new ArgumentException("消息 ChatId 无效。", nameof(message));

            if (message.MessageId == 0)
                throw new ArgumentException("消息 MessageId 无效。", nameof(message));

            // The checks run in order, so a message with a zero id fails with ArgumentException
            // before the outgoing and text checks are reached.
            if (!message.IsOutgoing)
                throw new InvalidOperationException("不能编辑对方发送的消息。");

            if (!message.IsText)
                throw new InvalidOperationException("当前只支持编辑文本消息。");

            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("编辑后的消息内容不能为空。", nameof(text));

            // Trimming happens only after the blank check. For example, "  hi " is sent as "hi".
            text = text.Trim();

            var messageService = new TelegramMessageService(session);

            return await messageService.EditTextMessageAsync(
                message.ChatId,
                message.MessageId,
                text);
        }
    }
}
