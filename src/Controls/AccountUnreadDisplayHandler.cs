using System;
using System.Windows.Forms;

namespace TelegramClient.Controls
{
    /// <summary>
    /// Repaints an account's row when its unread count changes. The badge itself is drawn by
    /// AccountListItemDrawer from the unread manager, so the row text (and its "[id]" key) stays
    /// as it is.
    /// </summary>
    public sealed class AccountUnreadDisplayHandler
    {
        private readonly Form _owner;
        private readonly ListBox _accountList;

        public AccountUnreadDisplayHandler(
            Form owner,
            ListBox accountList,
            AccountUnreadManager accountUnreadManager)
        {
            _owner =
                owner ??
                throw new ArgumentNullException(nameof(owner));

            _accountList =
                accountList ??
                throw new ArgumentNullException(
                    nameof(accountList));

            // MainForm already forwards UnreadChanged here, so the manager is not subscribed to
            // again (that would repaint twice).
        }

        public void HandleUnreadChanged(long userId)
        {
            if (_owner.IsDisposed ||
                !_owner.IsHandleCreated)
            {
                return;
            }

            // Counts change on TDLib update threads; the repaint is posted to the UI thread.
            if (_owner.InvokeRequired)
            {
                try
                {
                    _owner.BeginInvoke(new Action(() => HandleUnreadChanged(userId)));
                }
                catch
                {
                }

                return;
            }

            for (int index = 0;
                index < _accountList.Items.Count;
                index++)
            {
                string text =
                    _accountList.Items[index]?.ToString()
                    ?? "";

                if (!text.Contains($"[{userId}]"))
                {
                    continue;
                }

                _accountList.Invalidate(
                    _accountList.GetItemRectangle(index));
                return;
            }
        }
    }
}
