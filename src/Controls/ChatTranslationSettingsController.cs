/*
 * Shows the current chat's translation settings in a clickable label and lets the user edit them
 * in a modal dialog. The chat id is held in _currentChatId, where 0 means no chat. With no session
 * or id 0, the label shows the fixed off text and is disabled. Settings are read and saved per
 * session and chat through the settings service, and RefreshDisplay rebuilds the label text from
 * them.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;
using TelegramClient.Translation;

namespace TelegramClient.Controls;

public sealed class ChatTranslationSettingsController : IDisposable
{
    private readonly Form _owner;
    private readonly Label _languageLabel;
    private readonly TelegramAccountManager _accountManager;
    private readonly TranslationSettingsService _settingsService;

    private long _currentChatId;
    private bool _disposed;

    public ChatTranslationSettingsController(
        Form owner,
        Label languageLabel,
        TelegramAccountManager accountManager,
        TranslationSettingsService settingsService)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _languageLabel = languageLabel ?? throw new ArgumentNullException(nameof(languageLabel));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));

        // Clear leaves the label disabled until SetCurrentChat supplies a nonzero id.
        _languageLabel.Cursor = Cursors.Hand;
        _languageLabel.Click += LanguageLabel_Click;

        Clear();
    }

    /// <summary>
    /// Passing 0 makes RefreshDisplay fall through to Clear.
    /// </summary>
    public void SetCurrentChat(long chatId)
    {
        _currentChatId = chatId;
        RefreshDisplay();
    }

    public ChatLanguageInfo? GetCurrentSettings()
    {
        var session = _accountManager.CurrentSession;
        if (session == null || _currentChatId == 0)
        {
            return null;
        }

        return _settingsService.GetChatSettings(session, _currentChatId);
    }

    public void RefreshDisplay()
    {
        var session = _accountManager.CurrentSession;
        if (session == null || _currentChatId == 0)
        {
            Clear();
            return;
        }

        var settings = _settingsService.GetChatSettings(session, _currentChatId);
        // For example, receive enabled with a known tag shows its flag and name, and send disabled
        // shows the off text; the two parts are joined as receive | send.
        var receiveText = GetLanguageDisplayName(settings.ReceiveTranslationEnabled, settings.ReceiveTargetLanguage);
        var sendText = GetLanguageDisplayName(settings.SendTranslationEnabled, settings.SendTargetLanguage);
        _languageLabel.Text = $"接收：{receiveText}  |  发送：{sendText}";
        _languageLabel.Enabled = true;
    }

    public void Clear()
    {
        _currentChatId = 0;
        _languageLabel.Text = "接收：关闭  |  发送：关闭";
        _languageLabel.Enabled = false;
    }

    private void LanguageLabel_Click(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        var session = _accountManager.CurrentSession;
        if (session == null || _currentChatId == 0)
        {
            return;
        }

        // Session and chat id are captured before the modal dialog because the user can switch
        // account or chat while it is open. The dialog's disable-all callback is bound to this
        // captured session.
        var sourceSession = session;
        var chatId = _currentChatId;
        var current = _settingsService.GetChatSettings(sourceSession, chatId);
        using var form = new ChatTranslationSettingsForm(
            current,
            () => DisableAllAsync(sourceSession));
        if (form.ShowDialog(_owner) != DialogResult.OK)
        {
            return;
        }

        // Disable-all already wrote its change through the callback, so only the label is
        // refreshed and no result is saved.
        if (form.AllDisabled)
        {
            RefreshDisplay();
            return;
        }

        if (form.Result == null)
        {
            return;
        }

        // A result is discarded if the account changed while the dialog was open, so it is never
        // saved under another session.
        if (!ReferenceEquals(sourceSession, _accountManager.CurrentSession))
        {
            return;
        }

        _settingsService.SaveChatSettings(sourceSession, form.Result);

        // The result is saved for the captured chat either way, but the label is redrawn only if
        // that chat is still the current one.
        if (_currentChatId == chatId)
        {
            RefreshDisplay();
        }
    }

    private Task DisableAllAsync(TelegramAccountSession? session)
    {
        if (session == null)
        {
            return Task.CompletedTask;
        }

        _settingsService.DisableAll(session);
        return Task.CompletedTask;
    }

    private static string GetLanguageDisplayName(bool enabled, string languageTag)
    {
        // Disabled gives the off text, an unknown tag is shown as given, and a blank flag leaves
        // just the language name.
        if (!enabled)
        {
            return "关闭";
        }

        var language = SupportedLanguages.Get(languageTag);
        if (language == null)
        {
            return languageTag;
        }

        if (!string.IsNullOrWhiteSpace(language.Flag))
        {
            return $"{language.Flag} {language.Name}";
        }

        return language.Name;
    }

    /// <summary>
    /// Repeated calls do nothing. Unhooking the handler stops the label from opening the dialog
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _languageLabel.Click -= LanguageLabel_Click;
    }
}
