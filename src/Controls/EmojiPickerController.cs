/*
 * Connects the emoji popup to a message text box and the button that opens it. Toggle, Show and
 * Hide control visibility. PositionPicker places the popup beside the button within that screen's
 * working area. The EmojiSelected handler, subscribed in the constructor, splices the chosen emoji
 * into the text box at the caret.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelegramClient.Controls
{
    public sealed class EmojiPickerController
    {
        private readonly Form _owner;
        private readonly TextBox _messageTextBox;
        private readonly Button _emojiButton;
        private readonly EmojiPicker _emojiPicker;
        public EmojiPickerController(
            Form owner,
            TextBox messageTextBox,
            Button emojiButton,
            EmojiPicker emojiPicker)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _messageTextBox = messageTextBox ?? throw new ArgumentNullException(nameof(messageTextBox));
            _emojiButton = emojiButton ?? throw new ArgumentNullException(nameof(emojiButton));
            _emojiPicker = emojiPicker ?? throw new ArgumentNullException(nameof(emojiPicker));
            _emojiPicker.EmojiSelected += EmojiPicker_EmojiSelected;
        }
        public void Toggle()
        {
            if (_emojiPicker.IsDisposed)
            {
                return;
            }
            if (_emojiPicker.Visible)
            {
                Hide();
                return;
            }
            Show();
        }
        public void Show()
        {
            if (_owner.IsDisposed ||
            _owner.Disposing)
            {
                return;
            }
            if (_emojiPicker.IsDisposed)
            {
                return;
            }
            PositionPicker();
            if (!_emojiPicker.Visible)
            {
                // Showing with the owner keeps the popup above that form. When it is already
                // visible, only its position and z-order are refreshed.
                _emojiPicker.Show(_owner);
            }
            _emojiPicker.BringToFront();
        }
        public void Hide()
        {
            if (_emojiPicker.IsDisposed)
            {
                return;
            }

            _emojiPicker.Hide();
            // Hide returns focus to the text box for typing; HideWithoutFocus leaves focus where
            // it is.
            _messageTextBox.Focus();
        }
        public void HideWithoutFocus()
        {
            if (_emojiPicker.IsDisposed)
                return;

            _emojiPicker.Hide();
        }
        /// <summary>
        /// Recomputes the position only while the popup is visible.
        /// </summary>
        public void RepositionIfVisible()
        {
            if (_emojiPicker.IsDisposed ||
            !_emojiPicker.Visible)
            {
                return;
            }
            PositionPicker();
        }
        private void PositionPicker()
        {
            Point buttonScreenPosition = _emojiButton.PointToScreen(
            Point.Empty);
            int x = buttonScreenPosition.X;
            // Prefers a spot 5 pixels above the button. If that goes above screen coordinate 0, it
            // moves 5 pixels below the button instead.
            int y = buttonScreenPosition.Y - _emojiPicker.Height - 5;
            if (y < 0)
            {
                y = buttonScreenPosition.Y +
                _emojiButton.Height +
                5;
            }
            Screen currentScreen = Screen.FromControl(_emojiButton);
            Rectangle workingArea = currentScreen.WorkingArea;
            // Then clamps into the working area of the button's screen. For example, a button at x
            // 1800 with a 350-wide picker and a right edge of 1920 gives x = 1920 - 350 - 5 =
            // 1565.
            if (x + _emojiPicker.Width > workingArea.Right)
            {
                x = workingArea.Right -
                _emojiPicker.Width -
                5;
            }
            if (x < workingArea.Left)
            {
                x = workingArea.Left + 5;
            }
            // If the spot below overflows the bottom, it goes back above the button. The final
            // clamp keeps the top at least 5 pixels inside the working area.
            if (y + _emojiPicker.Height > workingArea.Bottom)
            {
                y = buttonScreenPosition.Y -
                _emojiPicker.Height -
                5;
            }
            if (y < workingArea.Top)
            {
                y = workingArea.Top + 5;
            }
            _emojiPicker.Location = new Point(x, y);
        }
        private void EmojiPicker_EmojiSelected(string emoji)
        {
            if (string.IsNullOrEmpty(emoji))
            {
                return;
            }
            // The emoji replaces the current selection and the caret moves just after it. For
            // example, "hi there" with selection start 3 and length 5 becomes "hi " plus the
            // emoji, and the caret advances by emoji.Length UTF-16 units, which is 2 for a
            // surrogate pair.
            int start = _messageTextBox.SelectionStart;
            int length = _messageTextBox.SelectionLength;
            string text = _messageTextBox.Text;
            _messageTextBox.Text = text
            .Remove(start, length)
            .Insert(start, emoji);
            _messageTextBox.SelectionStart = start + emoji.Length;
            _messageTextBox.SelectionLength = 0;
            _messageTextBox.Focus();
        }
    }
}
