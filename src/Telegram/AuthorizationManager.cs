/*
 * Drives a TDLib login from the update stream that the wrapper delivers. Each connection-state
 * update is recorded and announced. Each authorization-state update is recorded and announced,
 * then answered: the library parameters are sent, a QR-code login is started, the confirmation
 * link is forwarded, or the signed-in user is fetched. The phone, code and password methods let a
 * caller send those steps by hand instead. The _qrLoginRequested flag is shared by the update
 * handler and RequestQrCodeLoginAsync, so the QR request is sent once unless it fails.
 */
using TdLib;
using TdLib.Bindings;
using static TdLib.TdApi;

namespace TelegramClient.Telegram;
using Update = TdLib.TdApi.Update;

public class AuthorizationManager : IDisposable
{
    /// <summary>
    /// Subscribed to in the constructor and unsubscribed in Dispose; this class never disposes the
    /// wrapper itself.
    /// </summary>
    private readonly TdClientWrapper _tdClient;
    private readonly string _databaseDirectory;
    private readonly string _filesDirectory;

    private bool _disposed;
    /// <summary>
    /// Set before the QR request goes out and cleared only when that request throws, so repeated
    /// WaitPhoneNumber states do not send it again.
    /// </summary>
    private bool _qrLoginRequested;

    public AuthorizationState? CurrentState { get; private set; }
    public ConnectionState? CurrentConnectionState { get; private set; }

    public event Action<AuthorizationState>? AuthorizationStateChanged;
    public event Action<ConnectionState>? ConnectionStateChanged;

    public event Action<string>? QrCodeReceived;
    public event Action<User>? AuthorizationCompleted;
    public event Action<Exception>? ErrorOccurred;

    public AuthorizationManager(TdClientWrapper tdClient, string databaseDirectory, string filesDirectory)
    {
        _tdClient = tdClient;
        _databaseDirectory = databaseDirectory;
        _filesDirectory = filesDirectory;

        // SetTdlibParametersAsync creates these again just before handing the paths to TDLib.
        Directory.CreateDirectory(_databaseDirectory);
        Directory.CreateDirectory(_filesDirectory);

        _tdClient.UpdateReceived += OnUpdateReceived;
    }

    /// <summary>
    /// Runs on a thread-pool task, called for the updates in the order they came, so events are
    /// raised off the UI thread.
    /// </summary>
    private async Task OnUpdateReceived(Update update)
    {
        try
        {
            // Connection updates return here and never reach the authorization switch below.
            if (update is Update.UpdateConnectionState connectionStateUpdate)
            {
                CurrentConnectionState = connectionStateUpdate.State;
                ConnectionStateChanged?.Invoke(connectionStateUpdate.State);
                return;
            }

            if (update is not Update.UpdateAuthorizationState authorizationStateUpdate)
            {
                return;
            }

            // The state is stored and announced before the switch acts on it, so listeners see the
            // new state before any follow-up request is made.
            CurrentState = authorizationStateUpdate.AuthorizationState;
            AuthorizationStateChanged?.Invoke(authorizationStateUpdate.AuthorizationState);

            switch (authorizationStateUpdate.AuthorizationState)
            {
                case AuthorizationState.AuthorizationStateWaitTdlibParameters:
                    // Awaited, so the wrapper's dispatch chain holds later updates until TDLib has
                    // answered the parameters.
                    await SetTdlibParametersAsync();
                    break;

                case AuthorizationState.AuthorizationStateWaitPhoneNumber:
                    if (!_qrLoginRequested)
                    {
                        _qrLoginRequested = true;
                        // Deliberately not awaited, so later updates are not held behind it; its
                        // failures are reported inside RequestQrCodeLoginSafeAsync.
                        _ = RequestQrCodeLoginSafeAsync();
                    }
                    break;

                case AuthorizationState.AuthorizationStateWaitOtherDeviceConfirmation waitOtherDevice:
                {
                    // A null link becomes empty and blank links are dropped, so QrCodeReceived
                    // only ever gets a non-blank link, once per update that carries one.
                    var link = waitOtherDevice.Link ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(link))
                    {
                        QrCodeReceived?.Invoke(link);
                    }
                    break;
                }

                case AuthorizationState.AuthorizationStateReady:
                    await HandleReadyAsync();
                    break;

                // Nothing is sent automatically here; a caller reacts to AuthorizationStateChanged
                // and answers with CheckPasswordAsync.
                case AuthorizationState.AuthorizationStateWaitPassword:
                    break;

                case AuthorizationState.AuthorizationStateClosing:
                case AuthorizationState.AuthorizationStateClosed:
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures from the awaited requests and from event subscribers end up here instead of
            // propagating to the wrapper.
            ErrorOccurred?.Invoke(ex);
        }
    }

    private async Task RequestQrCodeLoginSafeAsync()
    {
        try
        {
            await _tdClient.ExecuteAsync(new RequestQrCodeAuthentication
            {
                OtherUserIds = Array.Empty<long>()
            });
        }
        catch (Exception ex)
        {
            // Clearing the flag lets the next WaitPhoneNumber state or a manual call retry.
            _qrLoginRequested = false;
            ErrorOccurred?.Invoke(ex);
        }
    }

    private async Task SetTdlibParametersAsync()
    {
        Directory.CreateDirectory(_databaseDirectory);
        Directory.CreateDirectory(_filesDirectory);

        // The constructor's directories become TDLib's storage for this session, with the file,
        // chat-info and message databases turned on.
        var parameters = new SetTdlibParameters
        {
            UseTestDc = false,
            DatabaseDirectory = _databaseDirectory,
            FilesDirectory = _filesDirectory,
            DatabaseEncryptionKey = Array.Empty<byte>(),
            UseFileDatabase = true,
            UseChatInfoDatabase = true,
            UseMessageDatabase = true,
            UseSecretChats = true,
            ApiId = 0,
            ApiHash = "YOUR_API_HASH",
            SystemLanguageCode = "zh",
            DeviceModel = "TelegramClient",
            SystemVersion = Environment.OSVersion.VersionString,
            ApplicationVersion = "1.0.0"
        };

        await _tdClient.ExecuteAsync(parameters);
    }

    public async Task RequestQrCodeLoginAsync()
    {
        // Returns without waiting if the update handler or an earlier call has already started a
        // request.
        if (_qrLoginRequested)
        {
            return;
        }

        _qrLoginRequested = true;
        await RequestQrCodeLoginSafeAsync();
    }

    public async Task RefreshQrCodeAsync()
    {
        await Task.CompletedTask;
    }

    public async Task SetPhoneNumberAsync(string phoneNumber)
    {
        // Only blank input is rejected here; any error TDLib reports comes back through the
        // awaited ExecuteAsync.
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            throw new ArgumentException("手机号不能为空。", nameof(phoneNumber));
        }

        await _tdClient.ExecuteAsync(new SetAuthenticationPhoneNumber
        {
            PhoneNumber = phoneNumber
        });
    }

    public async Task CheckCodeAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("验证码不能为空。", nameof(code));
        }

        await _tdClient.ExecuteAsync(new CheckAuthenticationCode
        {
            Code = code
        });
    }

    public async Task CheckPasswordAsync(string password)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("密码不能为空。", nameof(password));
        }

        await _tdClient.ExecuteAsync(new CheckAuthenticationPassword
        {
            Password = password
        });
    }

    private async Task HandleReadyAsync()
    {
        // Runs when the state reaches Ready; the user returned by GetMe is what
        // AuthorizationCompleted receives.
        var me = await _tdClient.ExecuteAsync(new GetMe());
        AuthorizationCompleted?.Invoke(me);
    }

    /// <summary>
    /// Based only on the last authorization state recorded from updates.
    /// </summary>
    public bool IsAuthorized => CurrentState is AuthorizationState.AuthorizationStateReady;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Detaches from the wrapper only; the shared client stays open for its owner.
        _tdClient.UpdateReceived -= OnUpdateReceived;
    }
}
