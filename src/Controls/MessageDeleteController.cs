/*
 * Deletes one message after the user confirms it, for the session and chat shown at that moment.
 * DeleteAsync checks the ids, the logged-in session and that the message belongs to the chat the
 * delegate reports as open, then asks Yes/No. After that it has the delete handler remove the
 * message with revoke set, marks it deleted in the translation database, and removes its bubble
 * through the list controller. Invalid input and a chat that is no longer open end silently; only
 * a missing session or a failed deletion shows a dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls;

public sealed class MessageDeleteController
{
    private readonly Form _owner;
    private readonly TelegramAccountManager _accountManager;
    private readonly TelegramMessageDeleteHandler _messageDeleteHandler;
    private readonly MessageListController _messageListController;
    /// <summary>
    /// Called each time instead of stored as a value, so every check sees the chat that is open at
    /// that moment, including after the awaits.
    /// </summary>
    private readonly Func<long> _getCurrentChatId;

    public MessageDeleteController(
        Form owner,
        TelegramAccountManager accountManager,
        TelegramMessageDeleteHandler messageDeleteHandler,
        MessageListController messageListController,
        Func<long> getCurrentChatId)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _messageDeleteHandler = messageDeleteHandler ?? throw new ArgumentNullException(nameof(messageDeleteHandler));
        _messageListController = messageListController ?? throw new ArgumentNullException(nameof(messageListController));
        _getCurrentChatId = getCurrentChatId ?? throw new ArgumentNullException(nameof(getCurrentChatId));
    }

    public async Task DeleteAsync(MessageInfo message)
    {
        if (message is null)
        {
            return;
        }

        if (message.ChatId == 0 || message.MessageId == 0)
        {
            return;
        }

        // Read once so every later step, including the translation database, uses this session
        // even if the account switches during the awaits.
        TelegramAccountSession? session = _accountManager.CurrentSession;

        if (session is null)
        {
            MessageBox.Show(
                _owner,
                "当前没有登录 Telegram 账号。",
                "删除消息",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        long activeChatId = _getCurrentChatId();

        if (activeChatId != message.ChatId)
        {
            return;
        }

        // Button2 makes No the default, so pressing Enter does not delete the message.
        DialogResult result = MessageBox.Show(
            _owner,
            "确定要删除这条消息吗？",
            "删除消息",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);

        if (result != DialogResult.Yes)
        {
            return;
        }

        try
        {
            await _messageDeleteHandler.DeleteAsync(
                session,
                message,
                revoke: true);

            // Nested so that a failure while marking the translation record stays out of the outer
            // catch, which would otherwise report an error for a deletion that succeeded.
            try
            {
                Translation.TranslationDatabase translationDatabase = new(session);

                await translationDatabase.MarkMessageDeletedAsync(
                    message.ChatId,
                    message.MessageId,
                    operatorUserId: "self");
            }
            catch (Exception)
            {
                // 译文库删除标记失败不影响 Telegram 或 TDLib 删除。
            }

            // The awaits may finish after the user has switched account or chat. The bubble is
            // removed only if both still match, because the shared list may now show another chat.
            if (!ReferenceEquals(_accountManager.CurrentSession, session))
            {
                return;
            }

            if (_getCurrentChatId() != message.ChatId)
            {
                return;
            }

            _messageListController.RemoveMessageControl(
                message.ChatId,
                message.MessageId);
        }
        catch (Exception ex)
        {
            // If the error arrives after the form is closing or gone, no dialog is shown over it.
            if (_owner.IsDisposed || _owner.Disposing)
            {
                return;
            }

            MessageBox.Show(
                _owner,
                "删除消息失败：" + Environment.NewLine + ex.Message,
                "删除消息",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
