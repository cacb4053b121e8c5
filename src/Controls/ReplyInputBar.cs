/*
 * Shows a reply preview strip above the message text box, inside the text box's parent panel and
 * without docking, so the existing layout stays as it is. Show builds a title from the given
 * sender name, the message's display name or its user id, and picks a one-line preview by message
 * type; Hide clears it. LayoutControls re-runs whenever the parent resizes or the text box moves,
 * keeping the strip's bottom edge 5 pixels above the text box. The close button only raises
 * CancelRequested. Dispose unhooks the handlers and frees the child controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TelegramClient.Models;

namespace TelegramClient.Controls
{
    /// <summary>
    /// 回复输入栏。
    /// 作为 txtMessage 上方的一个临时浮层显示，
    /// 不修改 FrmMain 的底部布局，也不影响现有文字输入框尺寸。
    /// </summary>
    public sealed class ReplyInputBar : IDisposable
    {
        private readonly Panel _parent;
        private readonly Panel _panel;
        private readonly Label _titleLabel;
        private readonly Label _textLabel;
        private readonly Button _closeButton;
        private readonly TextBox _messageTextBox;

        private bool _disposed;

        public event Action CancelRequested;

        public ReplyInputBar(TextBox messageTextBox)
        {
            _messageTextBox = messageTextBox
                ?? throw new ArgumentNullException(nameof(messageTextBox));

            // The strip is added to this parent, so the constructor throws if the text box is not
            // directly inside a Panel.
            _parent = messageTextBox.Parent as Panel
                ?? throw new InvalidOperationException(
                    "txtMessage 的父控件必须是 Panel。");

            // Top and Width here are provisional; LayoutControls recomputes both from the parent
            // width and the text box position.
            _panel = new Panel
            {
                Height = 36,
                Left = 13,
                Top = 0,
                // 仅水平拉伸，绝不挡住 txtMessage / btnSend。
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                // 不能设置 Dock!!!! 防止改变现有控件结构
                BackColor = Color.FromArgb(242, 247, 251),
                Visible = false
            };

            _titleLabel = new Label
            {
                AutoSize = false,
                Left = 12,
                Top = 2,
                Height = 17,
                Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 125, 185),
                BackColor = Color.Transparent,
                AutoEllipsis = true
            };

            _textLabel = new Label
            {
                AutoSize = false,
                Left = 12,
                Top = 18,
                Height = 16,
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = Color.FromArgb(70, 70, 70),
                BackColor = Color.Transparent,
                AutoEllipsis = true
            };

            _closeButton = new Button
            {
                Width = 30,
                Height = 30,
                Top = 3,
                Anchor = AnchorStyles.Right | AnchorStyles.Top,
                Text = "×",
                Font = new Font("Microsoft YaHei UI", 12f),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                TabStop = false
            };

            _closeButton.FlatAppearance.BorderSize = 0;

            _closeButton.Click += CloseButton_Click;

            _panel.Controls.Add(_titleLabel);
            _panel.Controls.Add(_textLabel);
            _panel.Controls.Add(_closeButton);

            _parent.Controls.Add(_panel);

            _parent.SizeChanged += Parent_SizeChanged;
            _messageTextBox.LocationChanged += MessageTextBox_LocationChanged;

            // Initial layout so the strip is positioned correctly before any resize or move event
            // arrives.
            LayoutControls();
        }

        private void MessageTextBox_LocationChanged(
            object sender,
            EventArgs e)
        {
            LayoutControls();
        }

        public bool Visible => _panel.Visible;

        /// <summary>
        /// 显示回复预览。
        /// </summary>
        public void Show(
            MessageInfo message,
            string senderName = null)
        {
            if (_disposed)
                return;

            if (message == null)
                return;

            // Title fallback order is explicit senderName, then SenderDisplayName, then the user
            // id if positive, else a generic label; e.g. null names with SenderUserId 42 give the
            // title 回复 用户 42.
            string title = senderName?.Trim() ?? "";

            // 若群内匿名管理员等情况下 SenderDisplayName 未填充，则尽力使用 SenderUserId
            if (string.IsNullOrWhiteSpace(title))
            {
                title = message.SenderDisplayName?.Trim() ?? "";
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                if (message.SenderUserId > 0)
                    title = $"用户 {message.SenderUserId}";
                else
                    title = "消息";
            }

            _titleLabel.Text = $"回复 {title}";
            _textLabel.Text = GetMessagePreview(message);

            LayoutControls();

            _panel.Visible = true;
            // BringToFront puts the strip above sibling controls in the parent panel's z-order.
            _panel.BringToFront();
        }

        /// <summary>
        /// 隐藏回复预览。
        /// </summary>
        public void Hide()
        {
            if (_disposed)
                return;

            // Labels are cleared along with hiding, so no earlier preview text is left on the
            // hidden controls.
            _panel.Visible = false;
            _titleLabel.Text = "";
            _textLabel.Text = "";
        }

        private void CloseButton_Click(
            object sender,
            EventArgs e)
        {
            if (_disposed)
                return;

            // Does not hide the bar; the subscriber decides whether to cancel the reply and call
            // Hide.
            CancelRequested?.Invoke();
        }

        private void Parent_SizeChanged(
            object sender,
            EventArgs e)
        {
            LayoutControls();
        }

        private void LayoutControls()
        {
            if (_disposed)
                return;

            // Leaves a 13-pixel margin on each side with a 100-pixel floor; e.g. parent client
            // width 600 gives 574, the close button at 574 - 30 - 2 = 542, and labels 542 - 18 =
            // 524 wide.
            int panelWidth = Math.Max(100, _parent.ClientSize.Width - 13 - 13);

            _panel.Width = panelWidth;
            _panel.Top = _messageTextBox.Top - _panel.Height - 5;

            _closeButton.Left = panelWidth - _closeButton.Width - 2;

            // Labels start at x 12, so a width of closeLeft - 18 ends them 6 pixels before the
            // close button; the minimum width is 30.
            int labelWidth = Math.Max(30, _closeButton.Left - 18);

            _titleLabel.Width = labelWidth;
            _textLabel.Width  = labelWidth;
        }

        private static string GetMessagePreview(MessageInfo message)
        {
            // Checks run in this order, so the first matching type flag decides the preview.
            if (message.IsText)
            {
                string text = message.Text ?? "";

                // Line breaks become spaces so the text fits the single-line label; AutoEllipsis
                // trims whatever still overflows.
                text = text.Replace("\r", " ")
                           .Replace("\n", " ")
                           .Trim();

                return string.IsNullOrWhiteSpace(text)
                    ? "[文本消息]"
                    : text;
            }

            if (message.IsPhoto)
                return "📷 图片";

            if (message.IsVideo)
                return "🎬 视频";

            if (message.IsVoiceNote)
                return "🎤 语音消息";

            if (message.IsSticker)
                return "贴纸";

            // Animated emoji show their Text when it is non-blank, otherwise a generic label.
            if (message.IsAnimatedEmoji)
            {
                if (!string.IsNullOrWhiteSpace(message.Text))
                    return message.Text;

                return "动态 Emoji";
            }

            if (message.IsDocument)
                return "📎 文件";

            return "[消息]";
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set first, so handlers that fire during teardown return early through their
            // _disposed checks.
            _disposed = true;

            _parent.SizeChanged -= Parent_SizeChanged;
            _messageTextBox.LocationChanged -= MessageTextBox_LocationChanged;

            _closeButton.Click -= CloseButton_Click;

            // Children are removed from the strip before each is disposed on its own.
            _panel.Controls.Clear();

            _titleLabel.Dispose();
            _textLabel.Dispose();
            _closeButton.Dispose();
            _panel.Dispose();

            // Dropping the subscribers releases the references held by the event.
            CancelRequested = null;
        }
    }
}
