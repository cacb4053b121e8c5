using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    /// <summary>
    /// 当前聊天消息加载器
    /// </summary>
    public sealed class ChatMessageLoader
    {
        private readonly Form _owner;
        private readonly Control _messageListControl;
        private readonly MessageListController _messageListController;
        private readonly CurrentChatMessageHandler _currentChatMessageHandler;
        private readonly TelegramAccountManager _accountManager;
        private readonly MessageTranslationHandler _messageTranslationHandler;
        private readonly OutgoingMessageTranslationRestoreHandler _outgoingTranslationRestoreHandler;

        // The session of the chat load running, or null when none runs.
        private TelegramAccountSession? _loadingChatSession;
        private bool _loadingOlderMessages;

        // A load left running by an account that is no longer current does not count: it stops at
        // its own session check, and a chat picked in the new account loads meanwhile.
        public bool IsLoadingChatMessages =>
            _loadingChatSession != null && ReferenceEquals(_loadingChatSession, _accountManager.CurrentSession);
        public bool IsLoadingOlderMessages => _loadingOlderMessages;

        public ChatMessageLoader(
            Form owner,
            Control messageListControl,
            MessageListController messageListController,
            CurrentChatMessageHandler currentChatMessageHandler,
            TelegramAccountManager accountManager,
            MessageTranslationHandler messageTranslationHandler,
            OutgoingMessageTranslationRestoreHandler outgoingTranslationRestoreHandler)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _messageListControl = messageListControl ?? throw new ArgumentNullException(nameof(messageListControl));
            _messageListController = messageListController ?? throw new ArgumentNullException(nameof(messageListController));
            _currentChatMessageHandler = currentChatMessageHandler ?? throw new ArgumentNullException(nameof(currentChatMessageHandler));
            _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
            _messageTranslationHandler = messageTranslationHandler ?? throw new ArgumentNullException(nameof(messageTranslationHandler));
            _outgoingTranslationRestoreHandler = outgoingTranslationRestoreHandler ?? throw new ArgumentNullException(nameof(outgoingTranslationRestoreHandler));
        }

        public async Task LoadChatMessagesAsync(
            TelegramChatService chatService,
            long chatId,
            Func<long> getCurrentChatId)
        {
            if (chatService == null)
                throw new ArgumentNullException(nameof(chatService));

            if (getCurrentChatId == null)
                throw new ArgumentNullException(nameof(getCurrentChatId));

            if (IsLoadingChatMessages)
                return;

            var session = _loadingChatSession = _accountManager.CurrentSession;

            try
            {
                if (session == null)
                    return;

                var messages = await chatService.LoadChatAsync(chatId, messageLimit: 50);

                if (!ReferenceEquals(session, _accountManager.CurrentSession))
                    return;

                if (getCurrentChatId() != chatId)
                    return;

                _messageListController.SuspendLayout();
                try
                {
                    _messageListController.Clear();
                    foreach (var message in messages)
                    {
                        _messageListController.AddMessageControl(message);
                    }

                    _currentChatMessageHandler.Reset();
                    _currentChatMessageHandler.RegisterExistingMessages(messages);
                }
                finally
                {
                    _messageListController.ResumeLayout(true);
                }

                foreach (var message in messages)
                {
                    if (message.IsOutgoing)
                    {
                        await _outgoingTranslationRestoreHandler.RestoreAsync(session, message);
                    }
                    else
                    {
                        _messageTranslationHandler.TranslateReceivedMessage(
                            session,
                            message,
                            isHistoryMessage: true,
                            isVisible: false);
                    }
                }

                if (!_owner.IsDisposed && !_messageListControl.IsDisposed)
                {
                    try
                    {
                        _owner.BeginInvoke(new Action(() =>
                        {
                            if (_owner.IsDisposed || _messageListControl.IsDisposed)
                                return;

                            if (getCurrentChatId() != chatId)
                                return;

                            if (!ReferenceEquals(session, _accountManager.CurrentSession))
                                return;

                            _messageListController.ScrollToBottom();
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure for the chat still open is shown, and its list no longer holds the
                // previous chat's messages under this chat's name.
                if (getCurrentChatId() == chatId && ReferenceEquals(session, _accountManager.CurrentSession))
                {
                    _messageListController.Clear();
                    MessageBox.Show(_owner, "读取 Telegram 消息失败：" + Environment.NewLine + ex.Message, "Telegram",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                if (ReferenceEquals(_loadingChatSession, session))
                    _loadingChatSession = null;
            }
        }

        public async Task LoadOlderMessagesAsync(TelegramChatService chatService, Func<long> getCurrentChatId)
        {
            if (chatService == null)
                throw new ArgumentNullException(nameof(chatService));

            if (getCurrentChatId == null)
                throw new ArgumentNullException(nameof(getCurrentChatId));

            if (_loadingOlderMessages)
                return;

            if (!chatService.HasMoreHistory)
                return;

            var session = _accountManager.CurrentSession;
            if (session == null)
                return;

            _loadingOlderMessages = true;

            try
            {
                var scrollState = _messageListController.CaptureScrollState();

                var olderMessages = await chatService.LoadMoreHistoryAsync(50);
                if (olderMessages.Count == 0)
                    return;

                if (!ReferenceEquals(session, _accountManager.CurrentSession))
                    return;

                // Another chat opened during the load: its list must not get this chat's messages.
                if (getCurrentChatId() != chatService.CurrentChatId)
                    return;

                _messageListController.SuspendLayout();
                try
                {
                    _messageListController.InsertOlderMessages(olderMessages);
                    _currentChatMessageHandler.RegisterExistingMessages(olderMessages);
                }
                finally
                {
                    _messageListController.ResumeLayout(true);
                }

                await Task.Yield();

                _messageListController.RestoreScrollAfterPrepend(scrollState);

                foreach (var message in olderMessages)
                {
                    if (message.IsOutgoing)
                    {
                        await _outgoingTranslationRestoreHandler.RestoreAsync(session, message);
                    }
                    else
                    {
                        _messageTranslationHandler.TranslateReceivedMessage(
                            session,
                            message,
                            isHistoryMessage: true,
                            isVisible: false);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _loadingOlderMessages = false;
            }
        }
    }
}
