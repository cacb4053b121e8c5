/*
 * Translates a message again after it was edited in Telegram. HandleAsync fetches the edited
 * message from the session's TDLib client, converts it to a local message, flags it as edited and
 * passes it to the translation handler. That handler may touch the UI only when the message's
 * session and chat are the ones currently shown. The original-message binding is left unchanged,
 * and any failure is swallowed.
 */
using System;
using System.Threading.Tasks;
using static TdLib.TdApi;
using Message = TdLib.TdApi.Message;
using TelegramClient.Telegram;

namespace TelegramClient.Controls;

public sealed class MessageEditTranslationHandler
{
    private readonly Func<TelegramAccountSession?> _getCurrentSession;
    private readonly Func<long> _getCurrentChatId;
    private readonly MessageTranslationHandler _messageTranslationHandler;

    public MessageEditTranslationHandler(
        Func<TelegramAccountSession?> getCurrentSession,
        Func<long> getCurrentChatId,
        MessageTranslationHandler messageTranslationHandler)
    {
        _getCurrentSession = getCurrentSession
                             ?? throw new ArgumentNullException(nameof(getCurrentSession));

        _getCurrentChatId = getCurrentChatId
                            ?? throw new ArgumentNullException(nameof(getCurrentChatId));

        _messageTranslationHandler = messageTranslationHandler
                                     ?? throw new ArgumentNullException(nameof(messageTranslationHandler));
    }

    public async Task HandleAsync(
        TelegramAccountSession sourceSession,
        long chatId,
        long messageId,
        MessageContent newContent)
    {
        if (sourceSession is null)
        {
            return;
        }

        if (chatId == 0 || messageId == 0 || newContent is null)
        {
            return;
        }

        try
        {
            // The message is fetched again rather than built from newContent, which is only
            // checked for null, so the converted message carries the full current state.
            Message? sourceMessage =
                await sourceSession.TdClient.ExecuteAsync<Message>(
                    new GetMessage
                    {
                        ChatId = chatId,
                        MessageId = messageId
                    });

            if (sourceMessage is null)
            {
                return;
            }

            TelegramMessageService messageService =
                new(sourceSession);

            Models.MessageInfo? localMessage =
                await messageService.ConvertMessageAsync(sourceMessage);

            if (localMessage is null)
            {
                return;
            }

            localMessage.IsEdited = true;

            // Both session and chat must match, so a chat with the same id in another logged-in
            // account does not update the visible list. The session is compared by reference.
            bool isCurrentChat =
                ReferenceEquals(sourceSession, _getCurrentSession()) &&
                _getCurrentChatId() == chatId;

            _messageTranslationHandler.TranslateReceivedMessage(
                session: sourceSession,
                message: localMessage,
                allowUi: isCurrentChat,
                updateOriginalMessageBinding: false);
        }
        catch (Exception)
        {
            // 翻译编辑消息失败不影响 Telegram 本地已编辑结果。
        }
    }
}
