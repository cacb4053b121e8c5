using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    /// <summary>
    /// 后台账号消息翻译处理器
    /// </summary>
    public sealed class BackgroundMessageTranslationHandler
    {
        private readonly Func<TelegramAccountSession?> _getCurrentSession;
        private readonly Func<long> _getCurrentChatId;
        private readonly MessageTranslationHandler _messageTranslationHandler;

        public BackgroundMessageTranslationHandler(
            Func<TelegramAccountSession?> getCurrentSession,
            Func<long> getCurrentChatId,
            MessageTranslationHandler messageTranslationHandler)
        {
            _getCurrentSession = getCurrentSession ?? throw new ArgumentNullException(nameof(getCurrentSession));
            _getCurrentChatId = getCurrentChatId ?? throw new ArgumentNullException(nameof(getCurrentChatId));
            _messageTranslationHandler =
                messageTranslationHandler ?? throw new ArgumentNullException(nameof(messageTranslationHandler));
        }

        public async Task HandleAsync(TelegramAccountSession sourceSession, global::TdLib.TdApi.Message message)
        {
            if (sourceSession == null || message == null)
            {
                return;
            }

            try
            {
                var currentSession = _getCurrentSession();
                var currentChatId = _getCurrentChatId();

                if (ReferenceEquals(sourceSession, currentSession) &&
                    currentChatId != 0 &&
                    message.ChatId == currentChatId)
                {
                    return;
                }

                var messageService = new TelegramMessageService(sourceSession);
                var messageInfo = await messageService.ConvertMessageAsync(message);
                if (messageInfo == null)
                {
                    return;
                }

                _messageTranslationHandler.TranslateReceivedMessage(
                    sourceSession,
                    messageInfo,
                    isHistoryMessage: false,
                    isVisible: false);
            }
            catch
            {
            }
        }
    }
}
