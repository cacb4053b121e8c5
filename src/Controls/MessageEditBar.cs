/*
 * Shows a strip above the message text box while a message is being edited, with a title, a
 * one-line preview of the original text and a cancel button. The strip is added to the text box's
 * parent panel and follows the box's position and width through its LocationChanged and
 * SizeChanged events. Show fills the preview and reveals the strip, and Hide clears it. The cancel
 * button only raises CancelRequested, so the owner must end the edit and call Hide itself. Dispose
 * unhooks the events and disposes the strip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelegramClient.Controls;

public sealed class MessageEditBar : IDisposable
{
    private readonly TextBox _messageTextBox;
    private readonly Panel _parent;
    private readonly Panel _panel;
    private readonly Label _titleLabel;
    private readonly Label _textLabel;
    private readonly Button _cancelButton;

    public MessageEditBar(TextBox messageTextBox)
    {
        _messageTextBox = messageTextBox ?? throw new ArgumentNullException(nameof(messageTextBox));
        // The strip goes into the same parent so its coordinates share the text box's coordinate
        // space. Any parent type other than Panel is rejected at construction.
        _parent = messageTextBox.Parent as Panel
            ?? throw new InvalidOperationException("txtMessage 的父控件必须是 Panel。");

        _panel = new Panel
        {
            Height = 58,
            Visible = false,
            BackColor = Color.FromArgb(245, 245, 245)
        };

        _titleLabel = new Label
        {
            AutoSize = false,
            Text = "编辑消息",
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(45, 135, 80),
            BackColor = Color.Transparent
        };

        _textLabel = new Label
        {
            AutoSize = false,
            Font = new Font("Microsoft YaHei UI", 9F),
            ForeColor = Color.FromArgb(90, 90, 90),
            BackColor = Color.Transparent,
            AutoEllipsis = true
        };

        _cancelButton = new Button
        {
            Text = "×",
            Width = 34,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 14F),
            TabStop = false,
            Cursor = Cursors.Hand
        };

        _cancelButton.FlatAppearance.BorderSize = 0;

        _panel.Controls.Add(_titleLabel);
        _panel.Controls.Add(_textLabel);
        _panel.Controls.Add(_cancelButton);

        _parent.Controls.Add(_panel);
        // Brought to the front so it draws over any sibling controls it overlaps.
        _panel.BringToFront();

        _cancelButton.Click += CancelButton_Click;
        _messageTextBox.LocationChanged += MessageTextBox_LocationChanged;
        _messageTextBox.SizeChanged += MessageTextBox_SizeChanged;

        UpdateLayout();
    }

    public event Action? CancelRequested;

    public void Show(Models.MessageInfo message)
    {
        if (message is null)
        {
            return;
        }

        string text = message.Text ?? "";

        // Line breaks become spaces so a multi-line message previews on one line, e.g. "a\r\nb"
        // becomes "a  b". AutoEllipsis then cuts off whatever does not fit.
        text = text.Replace("\r", " ");
        text = text.Replace("\n", " ");
        text = text.Trim();

        // Text that is empty or only whitespace gets the placeholder instead of a blank preview
        // line.
        _textLabel.Text = string.IsNullOrWhiteSpace(text)
            ? "[消息]"
            : text;

        UpdateLayout();

        _panel.Visible = true;
        _panel.BringToFront();
    }

    public void Hide()
    {
        _panel.Visible = false;
        _textLabel.Text = "";
    }

    private void UpdateLayout()
    {
        if (_parent.IsDisposed || _messageTextBox.IsDisposed)
        {
            return;
        }

        int left = _messageTextBox.Left;
        int width = _messageTextBox.Width;
        // Placed just above the box. With the box's Top at 400 and the strip's Height at 58, top
        // is 400 - 58 - 5 = 337, which leaves a 5 pixel gap.
        int top = _messageTextBox.Top - _panel.Height - 5;

        _panel.SetBounds(left, top, width, _panel.Height);

        // Labels stop 60 pixels short of the right edge to leave room for the 34 pixel button. The
        // floor of 20 keeps them visible when the box is narrow.
        _titleLabel.SetBounds(
            10,
            6,
            Math.Max(20, width - 60),
            20
        );

        _textLabel.SetBounds(
            10,
            29,
            Math.Max(20, width - 60),
            20
        );

        // The button sits 6 pixels in from the right edge. Math.Max keeps its X from going
        // negative when the box is narrower than the button.
        _cancelButton.Location = new Point(
            Math.Max(0, width - _cancelButton.Width - 6),
            10
        );
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
        CancelRequested?.Invoke();
    }

    private void MessageTextBox_LocationChanged(object sender, EventArgs e)
    {
        UpdateLayout();
    }

    private void MessageTextBox_SizeChanged(object sender, EventArgs e)
    {
        UpdateLayout();
    }

    public void Dispose()
    {
        _cancelButton.Click -= CancelButton_Click;
        _messageTextBox.LocationChanged -= MessageTextBox_LocationChanged;
        _messageTextBox.SizeChanged -= MessageTextBox_SizeChanged;

        // Disposing the strip also disposes the labels and the button it contains.
        _panel.Dispose();
    }
}
