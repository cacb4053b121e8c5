using System;
using System.ComponentModel;
using System.Windows.Forms;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    /// <summary>
    /// Gives the account list its context menu "退出登录": after a confirmation the account is
    /// logged out on the server and its local data deleted. It is the only way to log out.
    /// </summary>
    public sealed class AccountLogoutController : IDisposable
    {
        private readonly Form _owner;
        private readonly ListBox _accountList;
        private readonly TelegramAccountManager _accountManager;
        private readonly ChatMessageUpdateHandler _chatMessageUpdateHandler;
        private readonly ContextMenuStrip _contextMenu;
        private readonly ToolStripMenuItem _logoutMenuItem;

        /// <summary>
        /// The account of the row the menu was opened on; the row is not selected, so opening the
        /// menu does not switch accounts.
        /// </summary>
        private long _menuUserId;

        public AccountLogoutController(
            Form owner,
            ListBox accountList,
            TelegramAccountManager accountManager,
            ChatMessageUpdateHandler chatMessageUpdateHandler)
        {
            _owner =
                owner ??
                throw new ArgumentNullException(nameof(owner));

            _accountList =
                accountList ??
                throw new ArgumentNullException(
                    nameof(accountList));

            _accountManager =
                accountManager ??
                throw new ArgumentNullException(
                    nameof(accountManager));

            _chatMessageUpdateHandler =
                chatMessageUpdateHandler ??
                throw new ArgumentNullException(
                    nameof(chatMessageUpdateHandler));

            _logoutMenuItem = new ToolStripMenuItem("退出登录");
            _logoutMenuItem.Click += LogoutMenuItem_Click;

            _contextMenu = new ContextMenuStrip();
            _contextMenu.Items.Add(_logoutMenuItem);
            _contextMenu.Opening += ContextMenu_Opening;

            _accountList.ContextMenuStrip = _contextMenu;
        }

        /// <summary>
        /// The menu opens only on an account row, not on the placeholder or empty space.
        /// </summary>
        private void ContextMenu_Opening(object? sender, CancelEventArgs e)
        {
            int index = _accountList.IndexFromPoint(
                _accountList.PointToClient(Cursor.Position));

            if (index < 0 ||
                !AccountSelectionHandler.TryGetUserId(
                    _accountList.Items[index],
                    out _menuUserId))
            {
                e.Cancel = true;
            }
        }

        private async void LogoutMenuItem_Click(object? sender, EventArgs e)
        {
            long userId = _menuUserId;

            try
            {
                TelegramAccountSession? session =
                    _accountManager.GetSession(userId);

                if (session == null)
                {
                    return;
                }

                // No is the default button, so Enter does not log out.
                DialogResult result = MessageBox.Show(
                    _owner,
                    "确定要退出这个 Telegram 账号吗？"
                    + Environment.NewLine
                    + "退出后将删除该账号在本机的数据。",
                    "退出登录",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                if (result != DialogResult.Yes)
                {
                    return;
                }

                // Detached first, so messages of the account being logged out no longer reach the
                // chat list or its unread badge while the logout runs.
                _chatMessageUpdateHandler.DetachSession(session);

                // On success AccountRemoved (and CurrentAccountChanged when it was current) update
                // the window.
                if (!await _accountManager.LogoutSessionAsync(userId))
                {
                    _chatMessageUpdateHandler.AttachSession(session);

                    MessageBox.Show(
                        _owner,
                        "退出登录失败，请稍后重试。",
                        "退出登录",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception)
            {
                // An async void handler: nothing may escape, for instance once the window closed
                // and the manager was disposed.
            }
        }

        public void Dispose()
        {
            _contextMenu.Opening -= ContextMenu_Opening;
            _logoutMenuItem.Click -= LogoutMenuItem_Click;
            _accountList.ContextMenuStrip = null;
            _contextMenu.Dispose();
        }
    }
}
