using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramClient.Forms;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    /// <summary>
    /// Restores the saved accounts when the main window loads, with the loading window shown over
    /// it meanwhile.
    /// </summary>
    public sealed class AccountStartupLoader
    {
        private readonly Form _owner;
        private readonly TelegramAccountManager _accountManager;

        public AccountStartupLoader(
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
        /// Never throws: it is awaited by the async void Load handler, where an exception would end
        /// the program.
        /// </summary>
        public async Task LoadAsync()
        {
            // The loading window has no close box, so it is disposed (which closes it) below
            // whatever happens.
            var loadingForm = new TelegramAccountLoadingForm();

            try
            {
                // Owned by the main window, so it stays above it.
                loadingForm.Show(_owner);

                // Awaited on the UI thread: the AccountAdded and CurrentAccountChanged handlers
                // touch controls directly.
                await _accountManager.LoadExistingSessionsAsync();
            }
            catch (Exception ex)
            {
                loadingForm.Dispose();

                if (!_owner.IsDisposed)
                {
                    MessageBox.Show(
                        _owner,
                        "加载 Telegram 账号失败："
                        + Environment.NewLine
                        + ex.Message,
                        "Telegram",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            finally
            {
                loadingForm.Dispose();
            }
        }
    }
}
