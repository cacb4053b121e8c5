/*
 * Drives a Telegram QR-code login through a session's authorization manager, in a fixed-size
 * dialog. The constructor subscribes to the manager's state, connection, QR, completion and error
 * events. Each handler re-posts itself to the UI thread and then updates the status label, the QR
 * image or the password controls. When a two-step password is needed, the QR controls are swapped
 * for a password box, and submitting it calls CheckPasswordAsync. On completion the dialog closes
 * with OK and sets LoggedInUser, or closes with Cancel if the callback reports that the account is
 * already logged in.
 */
using TdLib;
using TelegramClient.Telegram;

namespace TelegramClient.Forms;

public class TelegramQrLoginForm : Form
{
    private readonly TelegramAccountSession _session;
    private readonly TdClientWrapper _tdClient;
    private readonly AuthorizationManager _authorizationManager;

    /// <summary>
    /// Set once completion is handled; it stops the slow-connection notice and suppresses later
    /// error dialogs.
    /// </summary>
    private bool _loginCompleted;
    /// <summary>
    /// Keeps the slow-connection notice to at most one showing per form.
    /// </summary>
    private bool _networkTimeoutShown;
    /// <summary>
    /// Reset again in OnShown, so the 15-second window counts from when the dialog appears rather
    /// than from construction.
    /// </summary>
    private DateTime _connectingStartTime;
    private System.Windows.Forms.Timer? _connectionTimer;
    /// <summary>
    /// Optional duplicate-account check; when it is null, every user counts as not yet logged in.
    /// </summary>
    private readonly Func<long, bool>? _isAccountLoggedIn;

    private PictureBox _pictureQrCode = null!;
    private Label _labelTitle = null!;
    private Label _labelStatus = null!;
    private Label _labelTip = null!;
    private Button _buttonRefresh = null!;

    private Label _labelPassword = null!;
    private TextBox _textPassword = null!;
    private Button _buttonPassword = null!;

    /// <summary>
    /// Non-null only when the dialog closes with OK; it stays null on Cancel or for a duplicate
    /// account.
    /// </summary>
    public TdApi.User? LoggedInUser { get; private set; }

    public TelegramQrLoginForm(TelegramAccountSession session, Func<long, bool>? isAccountLoggedIn = null)
    {
        _session = session;
        _isAccountLoggedIn = isAccountLoggedIn;
        _tdClient = session.TdClient;
        _authorizationManager = session.AuthorizationManager;

        InitializeComponent();

        // Handlers are attached before the form is shown, and each one checks InvokeRequired, so
        // events raised off the UI thread are re-posted to it.
        _authorizationManager.AuthorizationStateChanged += OnAuthorizationStateChanged;
        _authorizationManager.ConnectionStateChanged += OnConnectionStateChanged;
        _authorizationManager.QrCodeReceived += OnQrCodeReceived;
        _authorizationManager.AuthorizationCompleted += OnAuthorizationCompleted;
        _authorizationManager.ErrorOccurred += OnAuthorizationError;

        // The FormClosed handler detaches these five handlers; without it the manager would keep
        // this closed form alive and keep calling into it.
        FormClosed += TelegramQrLoginForm_FormClosed;

        // A WinForms timer ticks on the UI thread, so its handler can set the label directly.
        _connectionTimer = new System.Windows.Forms.Timer();
        _connectionTimer.Interval = 1000;
        _connectionTimer.Tick += ConnectionTimer_Tick;

        _connectingStartTime = DateTime.Now;
        _connectionTimer.Start();
    }

    private void InitializeComponent()
    {
        SuspendLayout();

        Text = "Telegram 登录";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 620);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;

        _labelTitle = new Label
        {
            AutoSize = false,
            Text = "Telegram 登录",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei", 18, FontStyle.Bold),
            Location = new Point(20, 20),
            Size = new Size(420, 45)
        };

        _pictureQrCode = new PictureBox
        {
            Location = new Point(105, 85),
            Size = new Size(250, 250),
            BorderStyle = BorderStyle.FixedSingle,
            SizeMode = PictureBoxSizeMode.Zoom
        };

        _labelTip = new Label
        {
            AutoSize = false,
            Text = "请使用手机 Telegram 扫描二维码",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei", 10),
            Location = new Point(20, 345),
            Size = new Size(420, 35)
        };

        _labelStatus = new Label
        {
            AutoSize = false,
            Text = "正在连接 Telegram...",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei", 10),
            Location = new Point(20, 395),
            Size = new Size(420, 55)
        };

        _buttonRefresh = new Button
        {
            Text = "刷新二维码",
            Location = new Point(145, 470),
            Size = new Size(170, 38),
            Enabled = false
        };
        _buttonRefresh.Click += ButtonRefresh_Click;

        _labelPassword = new Label
        {
            AutoSize = false,
            Text = "Telegram 两步验证密码：",
            Location = new Point(50, 445),
            Size = new Size(360, 28),
            Font = new Font("Microsoft YaHei", 10, FontStyle.Bold),
            Visible = false
        };

        _textPassword = new TextBox
        {
            Location = new Point(50, 475),
            Size = new Size(360, 30),
            UseSystemPasswordChar = true,
            Visible = false
        };
        _textPassword.KeyDown += TextPassword_KeyDown;

        _buttonPassword = new Button
        {
            Text = "确认登录",
            Location = new Point(145, 515),
            Size = new Size(170, 38),
            Visible = false
        };
        _buttonPassword.Click += ButtonPassword_Click;

        Controls.Add(_labelTitle);
        Controls.Add(_pictureQrCode);
        Controls.Add(_labelTip);
        Controls.Add(_labelStatus);
        Controls.Add(_buttonRefresh);
        Controls.Add(_labelPassword);
        Controls.Add(_textPassword);
        Controls.Add(_buttonPassword);

        ResumeLayout(false);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        SetStatus("正在连接 Telegram...");

        // 记录连接开始时间
        _connectingStartTime = DateTime.Now;

        await Task.Delay(200);
    }

    private void OnConnectionStateChanged(TdApi.ConnectionState state)
    {
        if (IsDisposed)
            return;

        // BeginInvoke queues the same handler on the UI thread and returns at once, so the raising
        // thread does not wait for the UI.
        if (InvokeRequired)
        {
            BeginInvoke(() => OnConnectionStateChanged(state));
            return;
        }

        // States not listed here leave the status text unchanged.
        switch (state)
        {
            case TdApi.ConnectionState.ConnectionStateConnecting:
                SetStatus("正在连接 Telegram...");
                break;

            case TdApi.ConnectionState.ConnectionStateConnectingToProxy:
                SetStatus("正在连接 Telegram 代理...");
                break;

            case TdApi.ConnectionState.ConnectionStateUpdating:
                SetStatus("正在更新 Telegram 数据...");
                break;

            case TdApi.ConnectionState.ConnectionStateReady:
                SetStatus("Telegram 网络连接成功，正在登录...");
                break;

            case TdApi.ConnectionState.ConnectionStateWaitingForNetwork:
                SetStatus("正在等待网络连接...");
                break;
        }
    }

    private void ConnectionTimer_Tick(object? sender, EventArgs e)
    {
        if (_loginCompleted)
            return;

        if (_networkTimeoutShown)
            return;

        // A ready connection is not slow, however long the user takes to scan or type.
        if (_authorizationManager.CurrentConnectionState is TdApi.ConnectionState.ConnectionStateReady)
            return;

        // Example: the connection started at 10:00:00 and has not become ready. The tick at
        // 10:00:15 gives 15.0 seconds, so the notice is shown. A ready state skips this check
        // without resetting the start time, so a later drop from ready shows the notice on the
        // next tick.
        if ((DateTime.Now - _connectingStartTime).TotalSeconds >= 15)
        {
            _networkTimeoutShown = true;
            SetStatus("连接时间较长，请稍候...");
        }
    }

    private void OnAuthorizationStateChanged(TdApi.AuthorizationState state)
    {
        if (IsDisposed)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(() => OnAuthorizationStateChanged(state));
            return;
        }

        switch (state)
        {
            case TdApi.AuthorizationState.AuthorizationStateWaitTdlibParameters:
                SetStatus("正在初始化 Telegram...");
                break;

            // Only hides the password controls; the QR controls become visible again only in the
            // other-device-confirmation state.
            case TdApi.AuthorizationState.AuthorizationStateWaitPhoneNumber:
                SetStatus("正在生成二维码...");
                HidePasswordControls();
                break;

            case TdApi.AuthorizationState.AuthorizationStateWaitOtherDeviceConfirmation:
                SetStatus("请使用手机 Telegram 扫描二维码");
                ShowQrControls();
                break;

            // Hides the QR image, tip and refresh button, and focuses the password box.
            case TdApi.AuthorizationState.AuthorizationStateWaitPassword:
                SetStatus("二维码扫描成功，请输入 Telegram 两步验证密码");
                ShowPasswordControls();
                break;

            // The form is not closed here; closing is left to OnAuthorizationCompleted.
            case TdApi.AuthorizationState.AuthorizationStateReady:
                SetStatus("Telegram 登录成功");
                HidePasswordControls();
                _buttonRefresh.Enabled = false;
                break;

            case TdApi.AuthorizationState.AuthorizationStateClosing:
                SetStatus("Telegram 正在关闭...");
                break;

            case TdApi.AuthorizationState.AuthorizationStateClosed:
                SetStatus("Telegram 已关闭");
                break;
        }
    }

    private void OnQrCodeReceived(string qrLink)
    {
        if (IsDisposed)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(() => OnQrCodeReceived(qrLink));
            return;
        }

        try
        {
            // Encodes the link at error-correction level Q; GetGraphic(8) draws 8 pixels per
            // module, and Zoom mode scales the result into the 250x250 box.
            using var generator = new QRCoder.QRCodeGenerator();
            var data = generator.CreateQrCode(qrLink, QRCoder.QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new QRCoder.QRCode(data);

            // The old bitmap is disposed only after the new one is assigned, so the picture box
            // never paints a disposed image.
            var oldImage = _pictureQrCode.Image;
            _pictureQrCode.Image = qrCode.GetGraphic(8);
            oldImage?.Dispose();

            // Refresh is enabled only once a code is on screen; a click disables it again until
            // the next code arrives or the refresh fails.
            _buttonRefresh.Enabled = true;
            SetStatus("请使用手机 Telegram 扫描二维码");
        }
        catch (Exception ex)
        {
            ShowError("二维码生成失败：" + ex.Message);
        }
    }

    private void ShowQrControls()
    {
        _pictureQrCode.Visible = true;
        _labelTip.Visible = true;
        _buttonRefresh.Visible = true;

        _labelPassword.Visible = false;
        _textPassword.Visible = false;
        _buttonPassword.Visible = false;
    }

    private void ShowPasswordControls()
    {
        _pictureQrCode.Visible = false;
        _labelTip.Visible = false;
        _buttonRefresh.Visible = false;

        _labelPassword.Visible = true;
        _textPassword.Visible = true;
        _buttonPassword.Visible = true;
        _textPassword.Focus();
    }

    private void HidePasswordControls()
    {
        _labelPassword.Visible = false;
        _textPassword.Visible = false;
        _buttonPassword.Visible = false;
    }

    /// <summary>
    /// Because this is async void, exceptions from RefreshQrCodeAsync must be caught here. On
    /// success the button stays disabled until OnQrCodeReceived re-enables it.
    /// </summary>
    private async void ButtonRefresh_Click(object? sender, EventArgs e)
    {
        try
        {
            _buttonRefresh.Enabled = false;
            SetStatus("正在刷新二维码...");

            await _authorizationManager.RefreshQrCodeAsync();
        }
        catch (Exception ex)
        {
            ShowError("刷新二维码失败：" + ex.Message);
            _buttonRefresh.Enabled = true;
        }
    }

    private async void ButtonPassword_Click(object? sender, EventArgs e)
    {
        await SubmitPasswordAsync();
    }

    private async void TextPassword_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;

        // Stops the Enter key from being passed on to the text box after it triggers submission.
        e.SuppressKeyPress = true;
        await SubmitPasswordAsync();
    }

    /// <summary>
    /// Shared by the button and the Enter key. Both controls are disabled during the check, so a
    /// second submission cannot start. On success they stay disabled while the state moves on; on
    /// failure they are re-enabled with the text selected for retyping.
    /// </summary>
    private async Task SubmitPasswordAsync()
    {
        // The password is sent as typed, since spaces at either end may be part of it.
        var password = _textPassword.Text;

        // A blank or whitespace-only entry is rejected with a notice, and the manager is never
        // called.
        if (string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show(this, "请输入 Telegram 两步验证密码。", "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _textPassword.Focus();
            return;
        }

        try
        {
            _buttonPassword.Enabled = false;
            _textPassword.Enabled = false;

            SetStatus("正在验证两步验证密码...");
            await _authorizationManager.CheckPasswordAsync(password);
        }
        catch (Exception ex)
        {
            _buttonPassword.Enabled = true;
            _textPassword.Enabled = true;

            _textPassword.SelectAll();
            _textPassword.Focus();

            ShowError("两步验证密码验证失败：" + Environment.NewLine + ex.Message);
            SetStatus("密码验证失败，请重新输入");
        }
    }

    private void OnAuthorizationCompleted(TdApi.User user)
    {
        if (IsDisposed)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(() => OnAuthorizationCompleted(user));
            return;
        }

        _loginCompleted = true;

        // Comparing with true makes a null callback count as not logged in.
        var alreadyLoggedIn = _isAccountLoggedIn?.Invoke(user.Id) == true;
        if (alreadyLoggedIn)
        {
            SetStatus("这个 Telegram 账号已经登录过了");
            MessageBox.Show(this, "这个 Telegram 账号已经登录过了。", "添加账号",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Cancel leaves LoggedInUser null, so the caller has no user to add.
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        // Set before Close, so the caller can read it once the dialog returns OK.
        LoggedInUser = user;

        var displayName = GetUserDisplayName(user);
        SetStatus("登录成功：" + displayName);
        MessageBox.Show(this, $"Telegram 登录成功！\r\n\r\n" +
                        $"用户：{displayName}\r\n" +
                        $"ID：{user.Id}",
                        "登录成功",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnAuthorizationError(Exception ex)
    {
        if (IsDisposed)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(() => OnAuthorizationError(ex));
            return;
        }

        // After completion the form is closing, so late errors are ignored rather than shown over
        // it.
        if (_loginCompleted)
            return;

        ShowError("Telegram 登录失败：" + Environment.NewLine + ex.Message);
    }

    private string GetUserDisplayName(TdApi.User user)
    {
        var fullName = (user.FirstName ?? "") + " " + (user.LastName ?? "");
        fullName = fullName.Trim();

        if (!string.IsNullOrWhiteSpace(fullName))
            return fullName;

        if (user.Usernames?.ActiveUsernames is { Length: > 0 })
        {
            var username = user.Usernames.ActiveUsernames.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(username))
                return "@" + username;
        }

        return user.Id.ToString();
    }

    private void SetStatus(string text)
    {
        // The null check covers calls made before InitializeComponent has created the label.
        if (IsDisposed || _labelStatus == null)
            return;

        if (InvokeRequired)
        {
            try
            {
                // Failures of BeginInvoke, for example when the window handle does not exist, are
                // swallowed so that a status update never throws back into the event source.
                BeginInvoke(() => SetStatus(text));
            }
            catch
            {
            }
            return;
        }

        // Checked again on the UI thread because the re-posted call can run after the label has
        // been disposed.
        if (_labelStatus.IsDisposed)
            return;

        _labelStatus.Text = text;
    }

    private void ShowError(string message)
    {
        if (IsDisposed)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(() => ShowError(message));
            return;
        }

        MessageBox.Show(this, message, "Telegram",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Nulls the timer after disposing it, so a repeated close skips that block. It then detaches
    /// the same five handlers the constructor attached.
    /// </summary>
    private void TelegramQrLoginForm_FormClosed(object? sender, FormClosedEventArgs e)
    {
        if (_connectionTimer != null)
        {
            _connectionTimer.Stop();
            _connectionTimer.Tick -= ConnectionTimer_Tick;
            _connectionTimer.Dispose();
            _connectionTimer = null;
        }

        _authorizationManager.AuthorizationStateChanged -= OnAuthorizationStateChanged;
        _authorizationManager.ConnectionStateChanged -= OnConnectionStateChanged;
        _authorizationManager.QrCodeReceived -= OnQrCodeReceived;
        _authorizationManager.AuthorizationCompleted -= OnAuthorizationCompleted;
        _authorizationManager.ErrorOccurred -= OnAuthorizationError;
    }

    /// <summary>
    /// Detaches the last QR bitmap before disposing it, so the picture box no longer refers to a
    /// disposed image.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && _pictureQrCode != null)
        {
            var img = _pictureQrCode.Image;
            _pictureQrCode.Image = null;
            img?.Dispose();
        }

        base.Dispose(disposing);
    }
}
