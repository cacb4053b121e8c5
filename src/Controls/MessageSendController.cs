/*
 * Drives the compose box of the open chat. It sends text with mentions, an optional reply and
 * optional translation; it edits an outgoing text message in place; and it sends a picked image.
 * While BeginEdit has set an editing message, SendTextAsync sends the box text to EditTextAsync
 * instead of posting a new message, and CancelEdit or a successful edit leaves that mode. Each
 * send captures the session and chat id first and compares them with the current ones after its
 * awaits. If the user switched account or chat, the remaining steps are dropped. Controls disabled
 * during a send are re-enabled in finally unless the owner form is being disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static TdLib.TdApi;
using TelegramClient.Models;
using TelegramClient.Telegram;
using Message = TdLib.TdApi.Message;

namespace TelegramClient.Controls;

public sealed class MessageSendController
{
    private readonly Form _owner;
    private readonly TextBox _messageTextBox;
    private readonly Button _sendButton;
    private readonly Button _sendImageButton;
    private readonly TelegramAccountManager _accountManager;
    private readonly TelegramMessageSendHandler _messageSendHandler;
    private readonly TelegramMessageEditHandler _messageEditHandler;
    private readonly MessageReplyHandler _messageReplyHandler;
    private readonly ReplyInputBar _replyInputBar;
    private readonly MessageSendTranslationHandler _sendTranslationHandler;
    private readonly Func<long> _getCurrentChatId;
    private readonly MentionPickerController? _mentionPickerController;
    /// <summary>
    /// Non-null while in edit mode; this is the message whose text is replaced when the user next
    /// sends.
    /// </summary>
    private MessageInfo? _editingMessage;

    /// <summary>
    /// TextSent fires after a new text message is sent and the box is cleared. TextEdited passes
    /// the original MessageInfo and the edited Message from the server. TranslatedTextSent fires
    /// after both sends and edits when translation is on.
    /// </summary>
    public event Action? TextSent;
    public event Action<MessageInfo, Message>? TextEdited;
    public event Action<Message, string, string>? TranslatedTextSent;

    public bool IsEditing => _editingMessage is not null;

    public MessageSendController(
        Form owner,
        TextBox messageTextBox,
        Button sendButton,
        Button sendImageButton,
        TelegramAccountManager accountManager,
        TelegramMessageSendHandler messageSendHandler,
        TelegramMessageEditHandler messageEditHandler,
        MessageReplyHandler messageReplyHandler,
        ReplyInputBar replyInputBar,
        MessageSendTranslationHandler sendTranslationHandler,
        Func<long> getCurrentChatId,
        MentionPickerController? mentionPickerController = null)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _messageTextBox = messageTextBox ?? throw new ArgumentNullException(nameof(messageTextBox));
        _sendButton = sendButton ?? throw new ArgumentNullException(nameof(sendButton));
        _sendImageButton = sendImageButton ?? throw new ArgumentNullException(nameof(sendImageButton));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _messageSendHandler = messageSendHandler ?? throw new ArgumentNullException(nameof(messageSendHandler));
        _messageEditHandler = messageEditHandler ?? throw new ArgumentNullException(nameof(messageEditHandler));
        _messageReplyHandler = messageReplyHandler ?? throw new ArgumentNullException(nameof(messageReplyHandler));
        _replyInputBar = replyInputBar ?? throw new ArgumentNullException(nameof(replyInputBar));
        _sendTranslationHandler = sendTranslationHandler ?? throw new ArgumentNullException(nameof(sendTranslationHandler));
        _getCurrentChatId = getCurrentChatId ?? throw new ArgumentNullException(nameof(getCurrentChatId));
        _mentionPickerController = mentionPickerController;
    }

    /// <summary>
    /// Only outgoing text messages can be edited; other messages are ignored. Entering edit mode
    /// drops any pending reply and mentions, because EditTextAsync sends neither. The caret is
    /// placed at the end of the loaded text.
    /// </summary>
    public void BeginEdit(MessageInfo? message)
    {
        if (message is null)
        {
            throw new ArgumentNullException(nameof(message));
        }
        if (!message.IsOutgoing || !message.IsText)
        {
            return;
        }
        _messageReplyHandler.Clear();
        _replyInputBar.Hide();
        _mentionPickerController?.ClearMentions();
        _editingMessage = message;
        _messageTextBox.Text = message.Text ?? "";
        _messageTextBox.SelectionStart = _messageTextBox.TextLength;
        _messageTextBox.SelectionLength = 0;
        _messageTextBox.Focus();
    }

    /// <summary>
    /// Leaves edit mode and empties the box and its mentions; the reply bar is not touched.
    /// </summary>
    public void CancelEdit()
    {
        _editingMessage = null;
        _messageTextBox.Clear();
        _mentionPickerController?.ClearMentions();
    }

    public async Task SendTextAsync()
    {
        TelegramAccountSession? session = _accountManager.CurrentSession;
        if (session is null)
        {
            MessageBox.Show(_owner, "当前没有登录 Telegram 账号。", "发送消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        long chatId = _getCurrentChatId();
        if (chatId == 0)
        {
            MessageBox.Show(_owner, "请先选择一个聊天。", "发送消息", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Mentions are located in the raw text but the trimmed text is sent, so each offset is
        // shifted back by the number of leading whitespace characters removed.
        string rawText = _messageTextBox.Text ?? "";
        string text = rawText.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        IReadOnlyList<MentionInfo> selectedMentions = _mentionPickerController?.GetMentions(rawText) ?? Array.Empty<MentionInfo>();
        // For example, raw text with two leading spaces before "@bob hi" gives leadingTrimCount 2.
        // A mention at offset 2 with length 4 becomes offset 0 in the 7-character trimmed text and
        // passes the range check. Any mention outside the trimmed text after the shift is dropped.
        int leadingTrimCount = rawText.Length - rawText.TrimStart().Length;
        var sendMentions = selectedMentions
            .Select(mention => new MentionInfo
            {
                UserId = mention.UserId,
                Text = mention.Text,
                Offset = mention.Offset - leadingTrimCount,
                Length = mention.Length,
                Username = mention.Username
            })
            .Where(mention => mention.Offset >= 0 && mention.Length > 0 && mention.Offset + mention.Length <= text.Length)
            .ToList();
        // Read before the edit branch and ignored by edits. It is 0 when no reply is set or when
        // the reply belongs to another chat.
        long replyMessageId = _messageReplyHandler.GetReplyMessageId(chatId);
        // Edit mode hands the trimmed text to EditTextAsync, which does its own translation,
        // disabling and cleanup; the mentions computed above are not used there.
        if (_editingMessage is not null)
        {
            await EditTextAsync(session, chatId, text);
            return;
        }
        try
        {
            _sendButton.Enabled = false;
            _messageTextBox.Enabled = false;
            // SendText and SendMentions are what is actually sent, whether or not translation is
            // enabled.
            SendTranslationResult translationResult = await _sendTranslationHandler.PrepareAsync(session, chatId, text, sendMentions);
            // This check comes before the server call. A changed account or chat cancels the send
            // entirely and leaves the typed text in the box, and finally re-enables the controls.
            if (_accountManager.CurrentSession != session)
            {
                return;
            }
            if (_getCurrentChatId() != chatId)
            {
                return;
            }
            Message? sentMessage = await _messageSendHandler.SendTextAsync(
                session,
                chatId,
                translationResult.SendText,
                translationResult.SendMentions,
                replyMessageId);
            // A null result means nothing was sent. The text stays in the box, so the user can
            // send it again.
            if (sentMessage is null)
            {
                MessageBox.Show(_owner, "消息发送失败。", "发送消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (translationResult.TranslationEnabled)
            {
                // Saving translation data is best effort. A failure is swallowed so that a message
                // already sent is not reported as a failed send.
                try
                {
                    await _sendTranslationHandler.SaveSentMessageAsync(session, sentMessage, translationResult);
                }
                catch (Exception)
                {
                }
            }
            // Checked again because the send and save awaits may span a switch. In that case the
            // message stays sent, but the box, mentions and reply bar are not cleared and no
            // events fire.
            if (_accountManager.CurrentSession != session)
            {
                return;
            }
            if (_getCurrentChatId() != chatId)
            {
                return;
            }
            _messageTextBox.Clear();
            _mentionPickerController?.ClearMentions();
            _messageReplyHandler.Clear();
            _replyInputBar.Hide();
            TextSent?.Invoke();
            if (translationResult.TranslationEnabled)
            {
                TranslatedTextSent?.Invoke(sentMessage, translationResult.OriginalText, translationResult.TranslatedText);
            }
            // The box is re-enabled here, ahead of finally, because a disabled control cannot take
            // focus.
            _messageTextBox.Enabled = true;
            _messageTextBox.Focus();
            _messageTextBox.Select();
        }
        catch (Exception ex)
        {
            // A form closing during the send shows no error box, and finally then skips
            // re-enabling the controls.
            if (_owner.IsDisposed || _owner.Disposing)
            {
                return;
            }
            MessageBox.Show(_owner, "发送消息失败：" + Environment.NewLine + ex.Message, "发送消息", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            if (!_owner.IsDisposed && !_owner.Disposing)
            {
                _sendButton.Enabled = true;
                _messageTextBox.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Called only from SendTextAsync while in edit mode. If the editing message belongs to another
    /// chat than the open one, the call returns without editing and edit mode stays on.
    /// </summary>
    private async Task EditTextAsync(TelegramAccountSession session, long chatId, string text)
    {
        MessageInfo? editing = _editingMessage;
        if (editing is null)
        {
            return;
        }
        if (editing.ChatId != chatId)
        {
            return;
        }
        try
        {
            _sendButton.Enabled = false;
            _messageTextBox.Enabled = false;
            // Translation is prepared with no mentions, so an edit carries only plain text.
            SendTranslationResult translationResult = await _sendTranslationHandler.PrepareAsync(session, chatId, text, null);
            Message? editedMessage = await _messageEditHandler.EditAsync(session, editing, translationResult.SendText);
            if (editedMessage is null)
            {
                MessageBox.Show(_owner, "消息编辑失败。", "编辑消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (translationResult.TranslationEnabled)
            {
                try
                {
                    await _sendTranslationHandler.SaveEditedMessageAsync(session, editedMessage, translationResult);
                }
                catch (Exception)
                {
                }
            }
            // Unlike a send, there is no switch check before the server call. This check only
            // decides whether to leave edit mode and clear the box; after a switch, edit mode
            // remains on with the old message.
            if (_accountManager.CurrentSession != session)
            {
                return;
            }
            if (_getCurrentChatId() != chatId)
            {
                return;
            }
            _editingMessage = null;
            _messageTextBox.Clear();
            _mentionPickerController?.ClearMentions();
            // Enabled before Focus for the same reason as in SendTextAsync.
            _messageTextBox.Enabled = true;
            _messageTextBox.Focus();
            TextEdited?.Invoke(editing, editedMessage);
            if (translationResult.TranslationEnabled)
            {
                TranslatedTextSent?.Invoke(editedMessage, translationResult.OriginalText, translationResult.TranslatedText);
            }
        }
        catch (Exception ex)
        {
            if (_owner.IsDisposed || _owner.Disposing)
            {
                return;
            }
            MessageBox.Show(_owner, "编辑消息失败：" + Environment.NewLine + ex.Message, "编辑消息", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            if (!_owner.IsDisposed && !_owner.Disposing)
            {
                _sendButton.Enabled = true;
                _messageTextBox.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Sends one picked file as a photo. Only the image button is disabled, so text can still be
    /// typed and sent during the upload.
    /// </summary>
    public async Task SendImageAsync()
    {
        TelegramAccountSession? session = _accountManager.CurrentSession;
        if (session is null)
        {
            MessageBox.Show(_owner, "当前没有登录 Telegram 账号。", "发送图片", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        long chatId = _getCurrentChatId();
        if (chatId == 0)
        {
            MessageBox.Show(_owner, "请先选择一个聊天。", "发送图片", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The filter lists common image types, but the all-files entry lets any file be picked;
        // only the file's existence is checked here.
        using var dialog = new OpenFileDialog
        {
            Title = "选择要发送的图片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp|所有文件|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog(_owner) != DialogResult.OK)
        {
            return;
        }
        string filePath = dialog.FileName;
        if (!System.IO.File.Exists(filePath))
        {
            MessageBox.Show(_owner, "选择的图片文件不存在。", "发送图片", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            _sendImageButton.Enabled = false;
            Message? sentMessage = await _messageSendHandler.SendPhotoAsync(session, chatId, filePath);
            // After a switch of account or chat, the result is not reported, including a null
            // failure.
            if (_accountManager.CurrentSession != session)
            {
                return;
            }
            if (_getCurrentChatId() != chatId)
            {
                return;
            }
            if (sentMessage is null)
            {
                MessageBox.Show(_owner, "图片发送失败。", "发送图片", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        catch (Exception ex)
        {
            if (_owner.IsDisposed || _owner.Disposing)
            {
                return;
            }
            MessageBox.Show(_owner, "发送图片失败：" + Environment.NewLine + ex.Message, "发送图片", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            if (!_owner.IsDisposed && !_owner.Disposing)
            {
                _sendImageButton.Enabled = true;
            }
        }
    }
}
