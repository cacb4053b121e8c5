using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    /// <summary>
    /// Makes the account of a clicked row "🟢 name [id]" the current one.
    /// </summary>
    public sealed class AccountSelectionHandler
    {
        // The id is the trailing "[digits]"; a display name may itself contain brackets.
        private static readonly Regex UserIdPattern = new(@"\[(\d+)\]$");

        private readonly TelegramAccountManager _accountManager;

        public AccountSelectionHandler(
            Form owner,
            TelegramAccountManager accountManager)
        {
            // Switching shows nothing of its own: AccountChangeHandler loads the chats and reports
            // failures, so the owner is not kept.
            _accountManager =
                accountManager ??
                throw new ArgumentNullException(
                    nameof(accountManager));
        }

        public void SelectAccount(object? selectedItem)
        {
            if (!TryGetUserId(selectedItem, out long userId))
            {
                return;
            }

            TelegramAccountSession? session =
                _accountManager.GetSession(userId);

            // Rows are also selected by code after every account change (and after a login, when
            // the account is already current), so selecting the current account must not reload it.
            if (session == null ||
                ReferenceEquals(session, _accountManager.CurrentSession))
            {
                return;
            }

            _accountManager.SetCurrentSession(session);
        }

        /// <summary>
        /// Reads the user id from an account row; false for the placeholder "尚未登录账号".
        /// </summary>
        internal static bool TryGetUserId(object? item, out long userId)
        {
            userId = 0;

            Match match =
                UserIdPattern.Match(item?.ToString() ?? "");

            return match.Success &&
                long.TryParse(match.Groups[1].Value, out userId);
        }
    }
}
