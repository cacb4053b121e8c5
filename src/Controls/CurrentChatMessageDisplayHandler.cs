/*
 * Puts messages of the current chat into the message list on the UI thread and attaches
 * translations of sent messages to their controls. Both entry points may be called from any
 * thread. They re-post themselves with BeginInvoke and repeat their checks on the UI thread. A
 * translation can arrive before its message control exists. It is then parked in a dictionary
 * keyed by chat and message id and applied when HandleMessageReady adds that message.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TdLib;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls;

public sealed class CurrentChatMessageDisplayHandler
{
    private readonly Form _owner;
    private readonly Control _messageList;
    private readonly MessageListController _messageListController;
    private readonly Func<long> _getCurrentChatId;
    private readonly MessageTranslationHandler _messageTranslationHandler;
    /// <summary>
    /// Holds translations whose message control did not exist yet. It is touched only on the UI
    /// thread, after the InvokeRequired re-post, so it needs no lock.
    /// </summary>
    private readonly Dictionary<(long ChatId, long MessageId), OutgoingTranslationDisplay> _pendingOutgoingTranslations = new();

    public CurrentChatMessageDisplayHandler(
        Form owner,
        Control messageList,
        MessageListController messageListController,
        Func<long> getCurrentChatId,
        MessageTranslationHandler messageTranslationHandler)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _messageList = messageList ?? throw new ArgumentNullException(nameof(messageList));
        _messageListController = messageListController ?? throw new ArgumentNullException(nameof(messageListController));
        _getCurrentChatId = getCurrentChatId ?? throw new ArgumentNullException(nameof(getCurrentChatId));
        _messageTranslationHandler = messageTranslationHandler ?? throw new ArgumentNullException(nameof(messageTranslationHandler));
    }

    public void HandleMessageReady(MessageInfo message)
    {
        if (message == null)
        {
            return;
        }

        if (_owner.IsDisposed || _owner.Disposing || _messageList.IsDisposed)
        {
            return;
        }

        if (_owner.InvokeRequired)
        {
            // If posting fails, for example because the window handle is already gone, the message
            // is dropped without notice.
            try
            {
                _owner.BeginInvoke(new Action<MessageInfo>(HandleMessageReady), message);
            }
            catch
            {
            }
            return;
        }

        // Messages for a chat that is no longer shown are discarded.
        if (_getCurrentChatId() != message.ChatId)
        {
            return;
        }

        // Order matters: the control must exist before a parked translation can be applied to it,
        // and scrolling comes last so the view ends on the new message.
        _messageListController.AddMessageControl(message);
        ApplyPendingOutgoingTranslation(message.ChatId, message.MessageId);
        _messageTranslationHandler.TranslateReceivedMessage(message);
        _messageListController.ScrollToBottom();
    }

    public void HandleOutgoingTranslatedMessage(TdApi.Message? sentMessage, string? originalText, string? translatedText)
    {
        if (sentMessage == null)
        {
            return;
        }

        if (_owner.IsDisposed || _owner.Disposing || _messageList.IsDisposed)
        {
            return;
        }

        if (_owner.InvokeRequired)
        {
            try
            {
                _owner.BeginInvoke(new Action<TdApi.Message?, string?, string?>(HandleOutgoingTranslatedMessage), sentMessage, originalText, translatedText);
            }
            catch
            {
            }
            return;
        }

        // A zero id cannot identify a message control, so such a send is ignored.
        if (sentMessage.ChatId == 0 || sentMessage.Id == 0)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(originalText) || string.IsNullOrWhiteSpace(translatedText))
        {
            return;
        }

        if (_getCurrentChatId() != sentMessage.ChatId)
        {
            return;
        }

        // If the control exists it is updated now and any parked entry for that message is
        // dropped. Otherwise the latest translation replaces any earlier parked one for the same
        // key.
        if (_messageListController.UpdateOutgoingTranslatedMessage(sentMessage.ChatId, sentMessage.Id, originalText, translatedText))
        {
            _pendingOutgoingTranslations.Remove((sentMessage.ChatId, sentMessage.Id));
            return;
        }

        _pendingOutgoingTranslations[(sentMessage.ChatId, sentMessage.Id)] = new OutgoingTranslationDisplay(originalText, translatedText);
    }

    private void ApplyPendingOutgoingTranslation(long chatId, long messageId)
    {
        if (!_pendingOutgoingTranslations.TryGetValue((chatId, messageId), out var translation))
        {
            return;
        }

        // A failed update leaves the entry parked, so a later add of the same message can retry.
        if (_messageListController.UpdateOutgoingTranslatedMessage(chatId, messageId, translation.OriginalText, translation.TranslatedText))
        {
            _pendingOutgoingTranslations.Remove((chatId, messageId));
        }
    }

    private sealed class OutgoingTranslationDisplay
    {
        public OutgoingTranslationDisplay(string originalText, string translatedText)
        {
            OriginalText = originalText ?? string.Empty;
            TranslatedText = translatedText ?? string.Empty;
        }

        public string OriginalText { get; }

        public string TranslatedText { get; }
    }
}
