using System;
using System.Windows.Forms;
using TelegramClient.Telegram;

namespace TelegramClient.Controls;

/// <summary>
/// Applies deletions and server ids of sent messages, reported by a session off the UI thread, to
/// the open chat's bubbles. A bubble is created from the temporary message, so it must take the
/// final id before a reply, edit or delete uses it.
/// </summary>
public sealed class MessageSyncHandler
{
    private readonly Form _owner;
    private readonly TelegramAccountManager _accountManager;
    private readonly MessageListController _messageListController;
    private readonly Func<long> _getCurrentChatId;

    public MessageSyncHandler(
        Form owner,
        TelegramAccountManager accountManager,
        MessageListController messageListController,
        Func<long> getCurrentChatId)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _messageListController = messageListController ?? throw new ArgumentNullException(nameof(messageListController));
        _getCurrentChatId = getCurrentChatId ?? throw new ArgumentNullException(nameof(getCurrentChatId));
    }

    public void HandleMessagesDeleted(TelegramAccountSession session, long chatId, long[] messageIds)
    {
        RunOnUiThread(() =>
        {
            if (!IsOpenChat(session, chatId))
            {
                return;
            }

            // A bubble the user deleted here is already gone, so a missing one is not an error.
            foreach (long messageId in messageIds)
            {
                _messageListController.RemoveMessageControl(chatId, messageId);
            }
        });
    }

    public void HandleMessageSendSucceeded(TelegramAccountSession session, long chatId, long oldMessageId, long newMessageId)
    {
        RunOnUiThread(() =>
        {
            if (!IsOpenChat(session, chatId))
            {
                return;
            }

            _messageListController.UpdateMessageId(chatId, oldMessageId, newMessageId);
        });
    }

    private bool IsOpenChat(TelegramAccountSession session, long chatId)
    {
        return ReferenceEquals(session, _accountManager.CurrentSession)
            && chatId == _getCurrentChatId();
    }

    private void RunOnUiThread(Action action)
    {
        // Checked before marshalling, because BeginInvoke on a disposed form throws.
        if (_owner.IsDisposed || _owner.Disposing || !_owner.IsHandleCreated)
        {
            return;
        }

        try
        {
            // Posted even when already on the UI thread, so the update always runs after the
            // message that raised it has been shown.
            _owner.BeginInvoke(action);
        }
        catch
        {
            // The form closed between the check and the post; the update is dropped.
        }
    }
}
