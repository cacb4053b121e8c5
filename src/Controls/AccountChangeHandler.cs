/*
 * Switches the window to a newly selected Telegram account session and fills the chat list for it.
 * HandleAccountChangedAsync validates its callbacks, clears the account's unread state, retitles
 * the owner form and selects the matching row in the account list. It then awaits
 * LoadCurrentAccountChatsAsync. Chat state lives with the caller and is changed only through the
 * passed delegates, while this class writes the chat ListBox directly. A load can finish after
 * another account was picked, so each result, error and re-enable step is gated on the session
 * still being the account manager's current one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using static TdLib.TdApi;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    public sealed class AccountChangeHandler
    {
        private readonly Form _owner;
        private readonly ListBox _accountList;
        private readonly ListBox _chatList;
        private readonly TelegramAccountManager _accountManager;
        private readonly AccountUnreadManager _accountUnreadManager;

        /// <summary>
        /// Every dependency is required, and a null argument throws, so a constructed handler holds
        /// no null dependency.
        /// </summary>
        public AccountChangeHandler(
            Form owner,
            ListBox accountList,
            ListBox chatList,
            TelegramAccountManager accountManager,
            AccountUnreadManager accountUnreadManager)
        {
            _owner =
                owner ??
                throw new ArgumentNullException(nameof(owner));

            _accountList =
                accountList ??
                throw new ArgumentNullException(
                    nameof(accountList));

            _chatList =
                chatList ??
                throw new ArgumentNullException(
                    nameof(chatList));

            _accountManager =
                accountManager ??
                throw new ArgumentNullException(
                    nameof(accountManager));

            _accountUnreadManager =
                accountUnreadManager ??
                throw new ArgumentNullException(
                    nameof(accountUnreadManager));
        }

        /// <summary>
        /// All six arguments are required and are checked before anything changes. The current chat
        /// is reset even when the session has no user. In that case the window is left with no open
        /// chat but keeps its old title, account selection and chat list.
        /// </summary>
        public async Task HandleAccountChangedAsync(
            TelegramAccountSession session,
            Action resetCurrentChat,
            Action clearChats,
            Action<IReadOnlyList<ChatInfo>> setChats,
            Action refreshChatList,
            Func<User, string> getUserDisplayName)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (resetCurrentChat == null)
            {
                throw new ArgumentNullException(
                    nameof(resetCurrentChat));
            }

            if (clearChats == null)
            {
                throw new ArgumentNullException(
                    nameof(clearChats));
            }

            if (setChats == null)
            {
                throw new ArgumentNullException(
                    nameof(setChats));
            }

            if (refreshChatList == null)
            {
                throw new ArgumentNullException(
                    nameof(refreshChatList));
            }

            if (getUserDisplayName == null)
            {
                throw new ArgumentNullException(
                    nameof(getUserDisplayName));
            }

            resetCurrentChat();

            if (session.User == null)
            {
                return;
            }

            // Unread state is cleared before the chats load, so it stays cleared even if loading
            // fails.
            _accountUnreadManager.Clear(session.User.Id);

            string displayName =
                getUserDisplayName(session.User);

            _owner.Text =
                "Telegram Client - "
                + displayName;

            SelectAccountInList(session.User.Id);

            await LoadCurrentAccountChatsAsync(
                session,
                resetCurrentChat,
                clearChats,
                setChats,
                refreshChatList);
        }

        /// <summary>
        /// Finds the first account row whose text holds "[id]", the tag AccountLifecycleHandler
        /// appends to each row; for example, user 42 matches "🟢 Alice [42]". Null items count as
        /// empty text, and when nothing matches the selection is left unchanged.
        /// </summary>
        private void SelectAccountInList(long userId)
        {
            for (int index = 0;
                index < _accountList.Items.Count;
                index++)
            {
                string accountText =
                    _accountList.Items[index]?.ToString()
                    ?? "";

                if (!accountText.Contains($"[{userId}]"))
                {
                    continue;
                }

                // Writing SelectedIndex raises SelectedIndexChanged, so skipping the write for an
                // already selected row avoids a second change notification.
                if (_accountList.SelectedIndex != index)
                {
                    _accountList.SelectedIndex = index;
                }

                return;
            }
        }

        private async Task LoadCurrentAccountChatsAsync(
            TelegramAccountSession session,
            Action resetCurrentChat,
            Action clearChats,
            Action<IReadOnlyList<ChatInfo>> setChats,
            Action refreshChatList)
        {
            // loadingSession fixes which session this call works for. It is compared by reference
            // with CurrentSession after the await, because the user may switch accounts while
            // chats load.
            TelegramAccountSession loadingSession =
                session;

            try
            {
                // Disabling the list and showing a placeholder row keeps the user from picking
                // stale chats while the load is in flight.
                _chatList.Enabled = false;

                resetCurrentChat();

                clearChats();

                _chatList.Items.Clear();
                _chatList.Items.Add(
                    "正在加载聊天...");

                List<ChatInfo> chats =
                    await session.LoadChatsAsync(200);

                // A stale load returns silently and its chats are dropped, because the newer
                // session's own call now owns the list.
                if (!ReferenceEquals(
                        _accountManager.CurrentSession,
                        loadingSession))
                {
                    return;
                }

                setChats(chats);

                refreshChatList();
            }
            catch (Exception ex)
            {
                // Errors from a load that is no longer current are dropped as well, so no message
                // box appears for an account the user has already left.
                if (!ReferenceEquals(
                        _accountManager.CurrentSession,
                        loadingSession))
                {
                    return;
                }

                clearChats();

                _chatList.Items.Clear();
                _chatList.Items.Add(
                    "聊天加载失败");

                MessageBox.Show(
                    _owner,
                    "读取 Telegram 聊天失败："
                    + Environment.NewLine
                    + ex.Message,
                    "Telegram",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Only the current session's load re-enables the list. A stale call leaves it
                // disabled because a newer load may still be running and will re-enable it when it
                // ends.
                if (ReferenceEquals(
                        _accountManager.CurrentSession,
                        loadingSession))
                {
                    _chatList.Enabled = true;
                }
            }
        }
    }
}
