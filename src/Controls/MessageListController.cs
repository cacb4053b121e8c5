/*
 * Manages the message bubbles in the FlowLayoutPanel. It creates them with the shared event
 * handler attached, finds them by chat and message id, adds them, inserts older ones at the top,
 * removes them, and updates their text, translation and id. It also wraps the panel's scrolling
 * and layout suspension, and most members return a neutral value once the panel is disposed.
 * Lookups are linear scans of the panel's children matched on ChatId and MessageId, and a zero id
 * never matches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TelegramClient.Models;

namespace TelegramClient.Controls;

public sealed class MessageListController
{
    private readonly FlowLayoutPanel _messageList;
    private readonly MessageBubbleEventHandler _bubbleEventHandler;

    /// <summary>
    /// Pairs with RestoreScrollAfterPrepend: capture the state before inserting older messages and
    /// restore it afterwards, so the bubbles the user was reading stay in place.
    /// </summary>
    public MessageListController.ScrollState CaptureScrollState()
    {
        if (_messageList.IsDisposed)
        {
            return new ScrollState();
        }

        return new ScrollState
        {
            ScrollValue = _messageList.VerticalScroll.Value,
            DisplayHeight = _messageList.DisplayRectangle.Height
        };
    }

    public void RestoreScrollAfterPrepend(MessageListController.ScrollState state)
    {
        if (state is null)
        {
            return;
        }

        if (_messageList.IsDisposed)
        {
            return;
        }

        int newDisplayHeight = _messageList.DisplayRectangle.Height;
        // Content added at the top grows the display height by heightDelta, and moving the scroll
        // value by the same amount keeps the view still. At value 100 and height 2000, inserting
        // 600 pixels of bubbles gives height 2600 and a new value of 700. The result is then
        // clamped to the scroll bar's range.
        int heightDelta = newDisplayHeight - state.DisplayHeight;

        int newScrollValue = state.ScrollValue + heightDelta;

        if (newScrollValue < _messageList.VerticalScroll.Minimum)
        {
            newScrollValue = _messageList.VerticalScroll.Minimum;
        }

        if (newScrollValue > _messageList.VerticalScroll.Maximum)
        {
            newScrollValue = _messageList.VerticalScroll.Maximum;
        }

        // Set with a positive Y even though reading AutoScrollPosition returns negative
        // coordinates, because WinForms expects positive values when it is set.
        _messageList.AutoScrollPosition = new Point(0, newScrollValue);
    }

    public MessageListController(
        FlowLayoutPanel messageList,
        MessageBubbleEventHandler bubbleEventHandler)
    {
        _messageList = messageList
                       ?? throw new ArgumentNullException(nameof(messageList));

        _bubbleEventHandler = bubbleEventHandler
                              ?? throw new ArgumentNullException(nameof(bubbleEventHandler));
    }

    public MessageBubbleControl CreateMessageControl(MessageInfo message)
    {
        if (message is null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        // The width leaves 25 pixels of the client width free, with 200 as a floor when the panel
        // is small or not yet laid out.
        MessageBubbleControl control = new(message)
        {
            Width = Math.Max(200, _messageList.ClientSize.Width - 25),
            Margin = new Padding(0, 4, 0, 4)
        };

        // Every bubble made here is attached, so its clicks reach the shared handler's events. A
        // bubble added by any other route would not be attached.
        _bubbleEventHandler.Attach(control);

        return control;
    }

    public MessageBubbleControl? FindMessageControl(long chatId, long messageId)
    {
        if (chatId == 0 || messageId == 0)
        {
            return null;
        }

        foreach (Control control in _messageList.Controls)
        {
            if (control is MessageBubbleControl bubble &&
                bubble.ChatId == chatId &&
                bubble.MessageId == messageId)
            {
                return bubble;
            }
        }

        return null;
    }

    public void JumpToMessageControl(MessageBubbleControl control)
    {
        if (control is null || control.IsDisposed)
        {
            return;
        }

        _messageList.ScrollControlIntoView(control);
        control.FlashHighlight();
    }

    public bool RemoveMessageControl(long chatId, long messageId)
    {
        if (chatId == 0 || messageId == 0)
        {
            return false;
        }

        // Walks backward so RemoveAt does not shift the children still to be checked. Only the
        // first match from the end is removed.
        for (int i = _messageList.Controls.Count - 1; i >= 0; i--)
        {
            if (_messageList.Controls[i] is not MessageBubbleControl bubble)
            {
                continue;
            }

            if (bubble.ChatId != chatId || bubble.MessageId != messageId)
            {
                continue;
            }

            _messageList.Controls.RemoveAt(i);
            // Taking the bubble out of Controls does not dispose it, so it is disposed here.
            bubble.Dispose();

            return true;
        }

        return false;
    }

    public MessageBubbleControl AddMessageControl(MessageInfo message)
    {
        if (message is null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        // 不能重复创建泡泡。
        if (message.ChatId != 0 &&
            message.MessageId != 0)
        {
            // When both ids are set, an existing bubble is returned unchanged and the new
            // message's data is not applied to it. A message with a zero id skips the check and
            // always gets a new bubble.
            MessageBubbleControl? existing =
                FindMessageControl(message.ChatId, message.MessageId);

            if (existing is not null)
            {
                return existing;
            }
        }

        MessageBubbleControl control = CreateMessageControl(message);

        _messageList.Controls.Add(control);

        return control;
    }

    public void ScrollToBottom()
    {
        if (_messageList.IsDisposed)
        {
            return;
        }

        if (_messageList.Controls.Count == 0)
        {
            return;
        }

        // The last child is the newest message, since AddMessageControl appends and
        // InsertOlderMessages places bubbles at the front.
        Control lastControl =
            _messageList.Controls[_messageList.Controls.Count - 1];

        _messageList.ScrollControlIntoView(lastControl);
    }

    public void Clear()
    {
        if (_messageList.IsDisposed)
        {
            return;
        }

        // Copied to an array before Clear, because Clear empties the collection and the bubbles
        // still need to be disposed afterwards.
        var controls = new Control[_messageList.Controls.Count];
        _messageList.Controls.CopyTo(controls, 0);
        _messageList.Controls.Clear();

        // Cleared bubbles are never shown again, so they are disposed, as RemoveMessageControl
        // disposes its one; their handles, fonts and images do not pile up.
        foreach (Control control in controls)
        {
            control.Dispose();
        }
    }

    public void InsertOlderMessages(IReadOnlyList<MessageInfo> messages)
    {
        if (messages is null || messages.Count == 0)
        {
            return;
        }

        if (_messageList.IsDisposed)
        {
            return;
        }

        // 三条历史消息 1 / 2 / 3 插入后应排到前面，
        // 并保留 1 / 2 / 3，不能反转成 3 / 2 / 1。
        // 逐条插到列表头部，可以保留原始顺序。
        for (int i = 0; i < messages.Count; i++)
        {
            MessageBubbleControl control =
                CreateMessageControl(messages[i]);

            // The new bubble is appended, then moved to slot i. Earlier bubbles in the batch
            // already fill slots 0 to i-1, so the batch lands in order ahead of all existing
            // bubbles.
            _messageList.Controls.Add(control);
            _messageList.Controls.SetChildIndex(control, i);
        }
    }

    public bool HasMessages
    {
        get
        {
            if (_messageList.IsDisposed)
            {
                return false;
            }

            // Any child control counts here, whether or not it is a bubble; MessageCount counts
            // the same way.
            return _messageList.Controls.Count > 0;
        }
    }

    public bool UpdateMessageId(
        long chatId,
        long oldMessageId,
        long newMessageId)
    {
        if (_messageList.IsDisposed)
        {
            return false;
        }

        foreach (Control control in _messageList.Controls)
        {
            if (control is not MessageBubbleControl messageControl)
            {
                continue;
            }

            if (messageControl.ChatId != chatId)
            {
                continue;
            }

            // Each bubble in the chat decides whether oldMessageId is its id, and the search stops
            // at the first one that accepts the change.
            bool updated =
                messageControl.UpdateMessageId(
                    oldMessageId,
                    newMessageId);

            if (updated)
            {
                return true;
            }
        }

        return false;
    }

    public int MessageCount
    {
        get
        {
            if (_messageList.IsDisposed)
            {
                return 0;
            }

            return _messageList.Controls.Count;
        }
    }

    public Point GetScrollPosition()
    {
        if (_messageList.IsDisposed)
        {
            return Point.Empty;
        }

        // AutoScrollPosition reads back as negative offsets, so both coordinates are negated to
        // give the positive position that RestoreScrollPosition later sets.
        return new Point(
            -_messageList.AutoScrollPosition.X,
            -_messageList.AutoScrollPosition.Y);
    }

    public void RestoreScrollPosition(Point position)
    {
        if (_messageList.IsDisposed)
        {
            return;
        }

        // Layout runs first so the scroll range reflects the current contents before the position
        // is applied.
        _messageList.PerformLayout();
        _messageList.AutoScrollPosition = position;
    }

    /// <summary>
    /// Wrap batch inserts in SuspendLayout and ResumeLayout so the panel lays out once instead of
    /// after each added bubble.
    /// </summary>
    public void SuspendLayout()
    {
        if (_messageList.IsDisposed)
        {
            return;
        }

        _messageList.SuspendLayout();
    }

    public void ResumeLayout(bool performLayout = true)
    {
        if (_messageList.IsDisposed)
        {
            return;
        }

        _messageList.ResumeLayout(performLayout);
    }

    public bool IsNearTop(int threshold = 20)
    {
        if (_messageList.IsDisposed)
        {
            return false;
        }

        // True when the scroll value is within threshold pixels of the top, e.g. a value of 15
        // gives 15 <= 0 + 20.
        return _messageList.VerticalScroll.Value <= _messageList.VerticalScroll.Minimum + threshold;
    }

    public bool IsNearBottom(int threshold = 30)
    {
        if (_messageList.IsDisposed)
        {
            return false;
        }

        // Value plus LargeChange is the bottom edge of the visible page. With Maximum 1000,
        // LargeChange 400 and Value 580, 980 >= 970 holds, so the list counts as near the bottom.
        return _messageList.VerticalScroll.Value + _messageList.VerticalScroll.LargeChange >=
               _messageList.VerticalScroll.Maximum - threshold;
    }

    public bool UpdateDisplayText(
        long chatId,
        long messageId,
        string? text)
    {
        MessageBubbleControl? control = FindMessageControl(chatId, messageId);

        if (control is null)
        {
            return false;
        }

        return control.UpdateDisplayText(chatId, messageId, text);
    }

    public bool UpdateOutgoingTranslatedMessage(
        long chatId,
        long messageId,
        string? originalText,
        string? translatedText)
    {
        MessageBubbleControl? control =
            FindMessageControl(chatId, messageId);

        if (control is null)
        {
            return false;
        }

        bool updatedOriginal =
            control.UpdateDisplayText(
                chatId,
                messageId,
                originalText);

        bool updatedTranslation =
            control.UpdateTranslatedText(
                chatId,
                messageId,
                translatedText);

        // Both updates always run, and the result is true only if both succeeded.
        return updatedOriginal && updatedTranslation;
    }

    public bool UpdateEditedMessage(
        long chatId,
        long messageId,
        string? text)
    {
        MessageBubbleControl? control =
            FindMessageControl(chatId, messageId);

        if (control is null)
        {
            return false;
        }

        return control.UpdateEditedMessage(chatId, messageId, text);
    }

    public bool UpdateTranslatedText(
        long chatId,
        long messageId,
        string? translatedText)
    {
        MessageBubbleControl? control =
            FindMessageControl(chatId, messageId);

        if (control is null)
        {
            return false;
        }

        return control.UpdateTranslatedText(chatId, messageId, translatedText);
    }

    /// <summary>
    /// Holds the snapshot from CaptureScrollState. A default instance, returned for a disposed
    /// panel, holds zeros.
    /// </summary>
    public sealed class ScrollState
    {
        public int ScrollValue
        {
            get;
            set;
        }

        public int DisplayHeight
        {
            get;
            set;
        }
    }
}
