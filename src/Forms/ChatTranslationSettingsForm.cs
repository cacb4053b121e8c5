/*
 * Builds the dialog's controls first, wraps both combo boxes in LanguageComboBoxController and
 * loads them from the chat's current settings. Either button that succeeds sets DialogResult,
 * which closes the modal dialog. The caller then reads Result or AllDisabled. A failed check or a
 * failing callback keeps the dialog open.
 */
using TelegramClient.Controls;
using TelegramClient.Models;

namespace TelegramClient.Forms;

/// <summary>
/// Edits one chat's receive and send translation. OK answers the edited settings in Result;
/// "disable all" runs the callback for the whole account and closes with AllDisabled set.
/// </summary>
public class ChatTranslationSettingsForm : Form
{
    private readonly ChatLanguageInfo _current;
    private readonly Func<Task> _disableAllAsync;

    private CheckBox _checkReceive = null!;
    private ComboBox _comboReceive = null!;
    private CheckBox _checkSend = null!;
    private ComboBox _comboSend = null!;
    private Button _buttonDisableAll = null!;
    private Button _buttonOk = null!;
    private Button _buttonCancel = null!;

    private readonly LanguageComboBoxController _receiveLanguage;
    private readonly LanguageComboBoxController _sendLanguage;

    /// <summary>
    /// Set only by an OK that passes the language checks; Cancel and disable all leave it null.
    /// </summary>
    public ChatLanguageInfo? Result { get; private set; }

    public bool AllDisabled { get; private set; }

    public ChatTranslationSettingsForm(ChatLanguageInfo current, Func<Task> disableAllAsync)
    {
        _current = current ?? throw new ArgumentNullException(nameof(current));
        _disableAllAsync = disableAllAsync ?? throw new ArgumentNullException(nameof(disableAllAsync));

        // Creates the controls the fields point to, so it must run before the combo boxes are
        // wrapped and loaded below.
        InitializeComponent();

        _receiveLanguage = new LanguageComboBoxController(_comboReceive);
        _sendLanguage = new LanguageComboBoxController(_comboSend);

        _checkReceive.Checked = current.ReceiveTranslationEnabled;
        _receiveLanguage.SelectLanguage(current.ReceiveTargetLanguage);
        _checkSend.Checked = current.SendTranslationEnabled;
        _sendLanguage.SelectLanguage(current.SendTargetLanguage);
    }

    private void InitializeComponent()
    {
        SuspendLayout();

        Text = "翻译设置";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(440, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Microsoft YaHei", 9.5f);

        _checkReceive = new CheckBox
        {
            Text = "翻译收到的消息，译成：",
            AutoSize = true,
            Location = new Point(20, 22)
        };

        _comboReceive = new ComboBox
        {
            Location = new Point(40, 52),
            Size = new Size(380, 28)
        };

        _checkSend = new CheckBox
        {
            Text = "发送前翻译我的消息，译成：",
            AutoSize = true,
            Location = new Point(20, 97)
        };

        _comboSend = new ComboBox
        {
            Location = new Point(40, 127),
            Size = new Size(380, 28)
        };

        _buttonDisableAll = new Button
        {
            Text = "全部关闭",
            Location = new Point(20, 195),
            Size = new Size(110, 34)
        };
        _buttonDisableAll.Click += ButtonDisableAll_Click;

        _buttonOk = new Button
        {
            Text = "确定",
            Location = new Point(220, 195),
            Size = new Size(95, 34)
        };
        _buttonOk.Click += ButtonOk_Click;

        _buttonCancel = new Button
        {
            Text = "取消",
            Location = new Point(325, 195),
            Size = new Size(95, 34),
            DialogResult = DialogResult.Cancel
        };

        AcceptButton = _buttonOk;
        CancelButton = _buttonCancel;

        Controls.Add(_checkReceive);
        Controls.Add(_comboReceive);
        Controls.Add(_checkSend);
        Controls.Add(_comboSend);
        Controls.Add(_buttonDisableAll);
        Controls.Add(_buttonOk);
        Controls.Add(_buttonCancel);

        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// A failed check returns before Result and DialogResult are set, so the dialog stays open for
    /// another try.
    /// </summary>
    private void ButtonOk_Click(object? sender, EventArgs e)
    {
        // A direction that is turned on needs a language the translator knows.
        if (_checkReceive.Checked && !_receiveLanguage.HasValidSelection())
        {
            MessageBox.Show(this, "请选择接收消息的翻译语言。", "翻译设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_checkSend.Checked && !_sendLanguage.HasValidSelection())
        {
            MessageBox.Show(this, "请选择发送消息的翻译语言。", "翻译设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A null selected tag falls back to the chat's current language, so a turned-off direction
        // keeps the tag it had.
        Result = new ChatLanguageInfo
        {
            ChatId = _current.ChatId,
            ReceiveTranslationEnabled = _checkReceive.Checked,
            ReceiveTargetLanguage = _receiveLanguage.SelectedLanguageTag ?? _current.ReceiveTargetLanguage,
            SendTranslationEnabled = _checkSend.Checked,
            SendTargetLanguage = _sendLanguage.SelectedLanguageTag ?? _current.SendTargetLanguage
        };
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// The await sits inside the try, so a failing callback is shown in a message box instead of
    /// escaping this async void handler.
    /// </summary>
    private async void ButtonDisableAll_Click(object? sender, EventArgs e)
    {
        // Disabled while the callback runs, so a second click cannot start it again; it is enabled
        // again only when the callback fails, to allow a retry.
        _buttonDisableAll.Enabled = false;
        try
        {
            await _disableAllAsync();
            AllDisabled = true;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            _buttonDisableAll.Enabled = true;
            MessageBox.Show(this, "关闭全部翻译失败：" + Environment.NewLine + ex.Message, "翻译设置", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The form owns both controllers, so they are disposed along with it.
            _receiveLanguage?.Dispose();
            _sendLanguage?.Dispose();
        }

        base.Dispose(disposing);
    }
}
