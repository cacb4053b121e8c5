using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using TdLib;
using TelegramClient.Forms;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    /// <summary>
    /// Adds an account: signs a temporary session in through the QR dialog and hands it to the
    /// account manager, which makes it permanent and current.
    /// </summary>
    public sealed class AccountLoginController
    {
        private readonly Form _owner;
        private readonly TelegramAccountManager _accountManager;

        public AccountLoginController(
            Form owner,
            TelegramAccountManager accountManager)
        {
            _owner =
                owner ??
                throw new ArgumentNullException(nameof(owner));

            _accountManager =
                accountManager ??
                throw new ArgumentNullException(
                    nameof(accountManager));
        }

        /// <summary>
        /// Failures are thrown to the caller, which reports them.
        /// </summary>
        public async Task LoginAsync()
        {
            TelegramAccountSession session =
                _accountManager.CreateLoginSession();

            try
            {
                TdApi.User? user;

                // The dialog is built at once: TDLib starts with the session and asks for a QR
                // code by itself, so a later subscription could miss the first link.
                using (var form = new TelegramQrLoginForm(
                    session,
                    userId => _accountManager.GetSession(userId) != null))
                {
                    // An account that is already signed in closes the dialog with Cancel.
                    user =
                        form.ShowDialog(_owner) == DialogResult.OK
                            ? form.LoggedInUser
                            : null;
                }

                if (user == null)
                {
                    // Disposing the temporary session deletes its folder.
                    session.Dispose();
                    return;
                }

                // Awaited on the UI thread: CurrentAccountChanged and AccountAdded are raised from
                // here and their handlers touch controls.
                await _accountManager.CompleteLoginSessionAsync(
                    session,
                    user);
            }
            catch
            {
                // Does nothing if CompleteLoginSessionAsync already took the session over.
                session.Dispose();
                throw;
            }
        }
    }
}
