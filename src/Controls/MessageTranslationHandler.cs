using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;
using TelegramClient.Translation;

namespace TelegramClient.Controls;

/// <summary>
/// Translates incoming text messages of chats whose receive translation is on, stores the result
/// and shows it under the bubble when the message's account is the one on screen. Calls return at
/// once; the work runs in the background and its failures are dropped.
/// </summary>
public sealed class MessageTranslationHandler
{
    private readonly Form _owner;
    private readonly TelegramAccountManager _accountManager;
    private readonly MessageListController _messageListController;
    private readonly TranslationSettingsService _settingsService;
    private readonly TranslationService _translationService;

    public MessageTranslationHandler(
        Form owner,
        TelegramAccountManager accountManager,
        MessageListController messageListController,
        TranslationSettingsService settingsService,
        TranslationService translationService)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _messageListController = messageListController ?? throw new ArgumentNullException(nameof(messageListController));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _translationService = translationService ?? throw new ArgumentNullException(nameof(translationService));
    }

    /// <summary>
    /// A message just shown in the open chat of the current account.
    /// </summary>
    public void TranslateReceivedMessage(MessageInfo message)
    {
        var session = _accountManager.CurrentSession;
        if (session == null)
        {
            return;
        }

        TranslateReceivedMessage(session, message);
    }

    /// <summary>
    /// History messages use the stored translation when it was made from the same text into the
    /// same language. updateOriginalMessageBinding false (edits) leaves the message's stored
    /// translation as it was. isVisible needs no handling: a translation is shown only where
    /// UpdateTranslatedText finds the message's bubble.
    /// </summary>
    public void TranslateReceivedMessage(
        TelegramAccountSession session,
        MessageInfo message,
        bool isHistoryMessage = false,
        bool isVisible = true,
        bool allowUi = true,
        bool updateOriginalMessageBinding = true)
    {
        if (session == null || message == null)
        {
            return;
        }

        // Own messages are handled by the send side; only text bubbles can show a translation.
        if (message.IsOutgoing || !message.IsText || string.IsNullOrWhiteSpace(message.Text))
        {
            return;
        }

        if (message.ChatId == 0 || message.MessageId == 0)
        {
            return;
        }

        _ = TranslateAsync(
            session,
            message.ChatId,
            message.MessageId,
            message.Text,
            isHistoryMessage,
            allowUi,
            updateOriginalMessageBinding);
    }

    private async Task TranslateAsync(
        TelegramAccountSession session,
        long chatId,
        long messageId,
        string text,
        bool isHistoryMessage,
        bool allowUi,
        bool updateOriginalMessageBinding)
    {
        try
        {
            var settings = _settingsService.GetChatSettings(session, chatId);
            if (!settings.ReceiveTranslationEnabled)
            {
                return;
            }

            string target = settings.ReceiveTargetLanguage;
            var database = new TranslationDatabase(session);
            string? translated = null;

            if (isHistoryMessage)
            {
                var stored = await database.GetLatestReceivedTranslationAsync(chatId, messageId).ConfigureAwait(false);
                if (stored != null && stored.SourceText == text && stored.TargetLanguage == target)
                {
                    translated = stored.TranslatedText;
                }
            }

            if (translated == null)
            {
                translated = await _translationService.TranslateAsync(text, target).ConfigureAwait(false);

                if (updateOriginalMessageBinding)
                {
                    await database.SaveTranslationAsync(new TranslationRecord
                    {
                        ChatId = chatId,
                        MessageId = messageId,
                        SourceText = text,
                        TranslatedText = translated,
                        TargetLanguage = target
                    }).ConfigureAwait(false);
                }
            }

            if (allowUi)
            {
                ShowTranslation(session, chatId, messageId, translated);
            }
        }
        catch (Exception)
        {
            // 接收翻译失败只是不显示译文，不影响消息本身。
        }
    }

    private void ShowTranslation(TelegramAccountSession session, long chatId, long messageId, string translated)
    {
        if (_owner.IsDisposed || !_owner.IsHandleCreated)
        {
            return;
        }

        _owner.BeginInvoke(new Action(() =>
        {
            if (_owner.IsDisposed || !ReferenceEquals(session, _accountManager.CurrentSession))
            {
                return;
            }

            // The translation line makes the bubble taller; a list that was at the bottom stays
            // there, also while a freshly opened chat's history is being translated.
            bool keepAtBottom = _messageListController.IsNearBottom();
            if (_messageListController.UpdateTranslatedText(chatId, messageId, translated) && keepAtBottom)
            {
                _messageListController.ScrollToBottom();
            }
        }));
    }
}
