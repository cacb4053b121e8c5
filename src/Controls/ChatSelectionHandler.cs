/*
 * Switches the displayed chat for the current account: it checks the request, points the
 * caller-held current chat id at the new chat, clears per-chat state, then marks the chat read and
 * loads its messages behind a loading window. The chat id is read and written only through the
 * passed delegates, so each check sees the latest value. After each await the method confirms that
 * both the session and the chat id are unchanged. It returns the new chat service only when the
 * load finished for the chat still shown; every other path returns null.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using TdLib;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    public sealed class ChatSelectionHandler
    {
        private readonly Form _owner;
        private readonly ListBox _chatList;
        private readonly Label _chatNameLabel;
        private readonly Label _languageDirectionLabel;
        private readonly TelegramAccountManager _accountManager;
        private readonly CurrentChatMessageHandler _currentChatMessageHandler;
        private readonly ChatMessageLoader _chatMessageLoader;

        public ChatSelectionHandler(
            Form owner,
            ListBox chatList,
            Label chatNameLabel,
            Label languageDirectionLabel,
            TelegramAccountManager accountManager,
            CurrentChatMessageHandler currentChatMessageHandler,
            ChatMessageLoader chatMessageLoader)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _chatList = chatList ?? throw new ArgumentNullException(nameof(chatList));
            _chatNameLabel = chatNameLabel ?? throw new ArgumentNullException(nameof(chatNameLabel));
            _languageDirectionLabel = languageDirectionLabel ?? throw new ArgumentNullException(nameof(languageDirectionLabel));
            _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
            _currentChatMessageHandler = currentChatMessageHandler ?? throw new ArgumentNullException(nameof(currentChatMessageHandler));
            _chatMessageLoader = chatMessageLoader ?? throw new ArgumentNullException(nameof(chatMessageLoader));
        }

        public async Task<TelegramChatService?> SelectChatAsync(
            ChatInfo chat,
            Func<long> getCurrentChatId,
            Action<long> setCurrentChatId,
            Action resetChatService)
        {
            if (chat == null)
            {
                throw new ArgumentNullException(nameof(chat));
            }

            if (getCurrentChatId == null)
            {
                throw new ArgumentNullException(nameof(getCurrentChatId));
            }

            if (setCurrentChatId == null)
            {
                throw new ArgumentNullException(nameof(setCurrentChatId));
            }

            if (resetChatService == null)
            {
                throw new ArgumentNullException(nameof(resetChatService));
            }

            var chatId = chat.ChatId;
            // Ignores the request while another load is running for this account, so two loads never
            // write into the message list at once.
            if (_chatMessageLoader.IsLoadingChatMessages)
            {
                return null;
            }

            // Reselecting the chat already shown does nothing and returns null, so its messages
            // are not reloaded.
            if (getCurrentChatId() == chatId)
            {
                return null;
            }

            var sessionObj = _accountManager.CurrentSession;
            if (sessionObj == null)
            {
                return null;
            }

            // Later ReferenceEquals checks compare against this session, the one that started the
            // load, to spot an account switch during an await.
            var loadingSession = sessionObj;

            // The id is set before any await, so a different selection made during the load
            // changes it and the later id checks abandon this load. Clearing the displayed-id set
            // keeps new-chat messages from being filtered as already shown.
            setCurrentChatId(chatId);
            resetChatService();
            _currentChatMessageHandler.Reset();

            _chatNameLabel.Text = chat.Title;
            _languageDirectionLabel.Text = "加载中...";

            // The using declaration disposes the window when the method exits; the finally block
            // closes it first if it is still alive.
            using var loadingForm = new TelegramMessageLoadingForm();
            try
            {
                var chatService = new TelegramChatService(loadingSession);
                // Disabling the list stops a second selection from starting mid-load; finally
                // re-enables it only if the session is unchanged.
                _chatList.Enabled = false;
                loadingForm.Show(_owner);
                loadingForm.SetStatus("正在加载消息...");
                // Yields to the UI message loop so the loading window can paint before the awaited
                // work begins.
                await Task.Yield();

                await loadingSession.MarkChatAsReadAsync(chatId);
                if (!ReferenceEquals(_accountManager.CurrentSession, loadingSession))
                {
                    return null;
                }

                if (getCurrentChatId() != chatId)
                {
                    return null;
                }

                // Zeroes the unread count locally and invalidates the list so the item is redrawn
                // with the new count.
                chat.UnreadCount = 0;
                _chatList.Invalidate();

                // The loader gets the id getter so it can notice a chat switch while it runs.
                await _chatMessageLoader.LoadChatMessagesAsync(chatService, chatId, getCurrentChatId);

                if (!ReferenceEquals(_accountManager.CurrentSession, loadingSession))
                {
                    return null;
                }

                if (getCurrentChatId() != chatId)
                {
                    return null;
                }

                return chatService;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (!loadingForm.IsDisposed)
                {
                    loadingForm.Close();
                }

                if (ReferenceEquals(_accountManager.CurrentSession, loadingSession))
                {
                    _chatList.Enabled = true;
                }
            }
        }
    }
}
