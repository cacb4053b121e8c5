/*
 * Provides a borderless popup of clickable emoji images drawn in a grid. The outer form is created
 * so it does not take activation, which lets the text box behind it keep focus, and it forwards
 * each click from the inner panel as EmojiSelected. The inner panel loads one PNG per distinct
 * emoji from the Resources/Emoji folder at construction. It paints a scrollable grid of 46-pixel
 * cells, tracks hover and scroll offset, and maps mouse positions back to array indexes with the
 * same cell arithmetic used for painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TelegramClient.Controls
{
    public class EmojiPicker : Form
    {
        private readonly EmojiPanel _emojiPanel;
        /// <summary>
        /// These extended window styles stop the window from activating when clicked and make it a
        /// tool window, which keeps it off the taskbar and out of the task switcher.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        public event Action<string>? EmojiSelected;
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;

                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;

                return cp;
            }
        }
        /// <summary>
        /// Together with WS_EX_NOACTIVATE, showing the popup does not move focus away from the
        /// owner.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
        public EmojiPicker()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(29, 39, 48);
            // With no border and Padding 8 on each side, the docked panel gets a 334 by 314 client
            // area, which fits 7 columns of 46-pixel cells.
            Width = 350;
            Height = 330;
            Padding = new Padding(8);
            _emojiPanel = new EmojiPanel(Emojis);
            _emojiPanel.Dock = DockStyle.Fill;
            _emojiPanel.BackColor = Color.FromArgb(29, 39, 48);
            _emojiPanel.EmojiClicked += emoji =>
            {
                EmojiSelected?.Invoke(emoji);
            };

            Controls.Add(_emojiPanel);
        }
        /// <summary>
        /// An emoji listed more than once gets one cell per occurrence but shares a single loaded
        /// image.
        /// </summary>
        private static readonly string[] Emojis = new[]
        {
            "😊", "😇", "👌", "😁", "👍", "😄", "😀", "😢", "🙂", "😘",
            "😆", "😃", "😝", "😅", "😭", "😍", "🥰", "😉", "😒", "🤪",
            "❤️", "😂", "😌", "😗", "🤣", "😘", "😔", "💋", "😳", "😜",
            "🙈", "😱", "😡", "😏", "😞", "😚", "🐵", "😌", "😐", "😕",
            "🤔", "🤭", "🥳", "🤩", "😎", "🤤", "😴", "🤫", "🤐", "😬",
            "🙄", "😮", "😲", "😨", "😰", "🥶", "🥵", "🤬", "😈", "👿",
            "💀", "👻", "👽", "👋", "🤚", "🖐️", "✋", "🖖", "✌️", "🤞",
            "🤟", "🤘", "🤙", "👈", "👉", "👆", "👇", "☝️", "👏", "🙌",
            "👐", "🤲", "🙏", "🤝", "💪", "👊", "✊", "🤛", "🤜", "🫶",
            "💅",
            "❤️", "🧡", "💛", "💚", "💙", "💜", "🖤", "🤍", "🤎", "💔",
            "💕", "💞", "💓", "💗", "💖", "💘", "💝", "💟", "❣️",
            "💯", "🔥", "⭐", "🌟", "✨", "⚡", "💥", "🎉", "🎊", "🎁",
            "🎂", "🎈", "🌹", "🌸", "🌺", "🌻", "🐶", "🐱", "🐭", "🐹",
            "🐰", "🦊", "🐻", "🐼", "🐨", "🐯", "🦁", "🐮", "🐷", "🐵",
            "🍎", "🍊", "🍋", "🍉", "🍇", "🍓", "🍒", "🍑", "🍍", "🥝",
            "🍔", "🍕", "🍟", "🍺", "⚽", "🏀", "🏈", "⚾", "🎾", "🏐",
            "🎱", "🎮", "🎯", "🏆", "🚗", "✈️", "🚀", "🏠"
        };
        private sealed class EmojiPanel : Control
        {
            private readonly string[] _emojis;
            /// <summary>
            /// Decoded images keyed by emoji string. An emoji with no file, or whose file failed to
            /// load, has no entry and its cell stays blank.
            /// </summary>
            private readonly Dictionary<string, Image> _images =
            new Dictionary<string, Image>();
            /// <summary>
            /// -1 means no cell is hovered.
            /// </summary>
            private int _hoverIndex = -1;
            /// <summary>
            /// Pixels scrolled from the top, clamped to 0..maxScroll in OnMouseWheel.
            /// </summary>
            private int _scrollOffset = 0;
            private const int CellSize = 46;
            private const int ImageSize = 34;
            public event Action<string>? EmojiClicked;
            public EmojiPanel(string[] emojis)
            {
                _emojis = emojis;
                DoubleBuffered = true;
                // Double-buffered user painting avoids flicker from the frequent Invalidate calls
                // on hover and scroll.
                SetStyle(
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw |
                ControlStyles.UserPaint,
                true);

                Cursor = Cursors.Hand;
                LoadEmojiImages();
            }
            private void LoadEmojiImages()
            {
                string root = Path.Combine(
                    AppContext.BaseDirectory,
                    "Resources",
                    "Emoji");

                foreach (var emoji in _emojis)
                {
                    if (_images.ContainsKey(emoji))
                    {
                        continue;
                    }

                    // The file name is the emoji's code points in lowercase hex; a missing file is
                    // skipped.
                    string code = GetTwemojiCode(emoji);
                    string filePath = Path.Combine(root, code + ".png");

                    if (!File.Exists(filePath))
                    {
                        continue;
                    }

                    try
                    {
                        using (var stream = new FileStream(
                            filePath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read))
                        using (var original = Image.FromStream(stream))
                        {
                            // The image is copied into a new Bitmap so it no longer depends on the
                            // stream. Image.FromStream needs its stream open for the image's
                            // lifetime, and this stream closes when the using blocks end.
                            var bitmap = new Bitmap(
                                original.Width,
                                original.Height);

                            using (var graphics = Graphics.FromImage(bitmap))
                            {
                                graphics.DrawImage(
                                    original,
                                    0,
                                    0,
                                    original.Width,
                                    original.Height);

                                _images[emoji] = bitmap;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                Graphics g = e.Graphics;
                g.Clear(BackColor);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // Columns come from the current width, with a minimum of 1 so a narrow panel never
                // divides by zero; for example, 334 / 46 gives 7.
                int columns = Math.Max(
                    1,
                    ClientSize.Width / CellSize);

                for (int i = 0; i < _emojis.Length; i++)
                {
                    Rectangle rect = GetEmojiRectangle(i, columns);
                    // Cells entirely above or below the visible area are not drawn.
                    if (rect.Bottom < 0 ||
                        rect.Top > ClientSize.Height)
                    {
                        continue;
                    }
                    if (i == _hoverIndex)
                    {
                        using (var brush = new SolidBrush(
                            Color.FromArgb(48, 61, 72)))
                        {
                            g.FillEllipse(
                                brush,
                                rect.X + 3,
                                rect.Y + 3,
                                rect.Width - 6,
                                rect.Height - 6);
                        }
                    }

                    string emoji = _emojis[i];

                    if (_images.TryGetValue(emoji, out Image? image))
                    {
                        // Centers the 34-pixel image in the 46-pixel cell, an offset of (46 - 34)
                        // / 2 = 6 on each axis.
                        int x =
                            rect.X +
                            (rect.Width - ImageSize) / 2;

                        int y =
                            rect.Y +
                            (rect.Height - ImageSize) / 2;

                        var imageRect = new Rectangle(
                            x,
                            y,
                            ImageSize,
                            ImageSize);

                        g.DrawImage(image, imageRect);
                    }
                }
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);

                // Repaints only when the hovered cell changes, not on every mouse move.
                int newHoverIndex = HitTest(e.Location);
                if (newHoverIndex == _hoverIndex)
                {
                    return;
                }

                _hoverIndex = newHoverIndex;

                Invalidate();
            }
            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);

                _hoverIndex = -1;
                Invalidate();
            }
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);

                if (e.Button != MouseButtons.Left)
                {
                    return;
                }

                int index = HitTest(e.Location);

                if (index < 0 || index >= _emojis.Length)
                {
                    return;
                }

                EmojiClicked?.Invoke(_emojis[index]);
            }
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);

                int columns = Math.Max(
                    1,
                    ClientSize.Width / CellSize);

                // For example, 100 emoji in 7 columns need ceil(100 / 7) = 15 rows, or 690 pixels;
                // with 314 visible, the offset is clamped to 0..376.
                int rows = (int)Math.Ceiling(
                    _emojis.Length / (double)columns);

                int totalHeight = rows * CellSize;

                int maxScroll = Math.Max(
                    0,
                    totalHeight - ClientSize.Height);

                // A positive delta (wheel up) scrolls back two rows, 92 pixels; any other delta
                // scrolls forward two rows.
                if (e.Delta > 0)
                {
                    _scrollOffset -= CellSize * 2;
                }
                else
                {
                    _scrollOffset += CellSize * 2;
                }

                _scrollOffset = Math.Max(
                    0,
                    Math.Min(maxScroll, _scrollOffset));

                // Hover is cleared because the cell under the pointer moves with the scroll; the
                // next mouse move recomputes it.
                _hoverIndex = -1;

                Invalidate();
            }
            private int HitTest(Point point)
            {
                int columns = Math.Max(
                    1,
                    ClientSize.Width / CellSize);

                // Adds the scroll offset to convert the point to content coordinates. For example,
                // with 7 columns and offset 92, point (100, 50) gives y 142, column 2, row 3, and
                // index 3 * 7 + 2 = 23.
                int y = point.Y + _scrollOffset;

                if (point.X < 0 || y < 0)
                {
                    return -1;
                }

                int column = point.X / CellSize;
                int row = y / CellSize;

                // A point to the right of the last full column, or past the last emoji in a
                // partial final row, hits nothing.
                if (column >= columns)
                {
                    return -1;
                }

                int index = row * columns + column;

                if (index < 0 || index >= _emojis.Length)
                {
                    return -1;
                }

                return index;
            }
            /// <summary>
            /// The inverse of HitTest: index 23 with 7 columns lands at x 92 and y 138 minus the
            /// scroll offset.
            /// </summary>
            private Rectangle GetEmojiRectangle(int index, int columns)
            {
                int row = index / columns;

                return new Rectangle(
                    x: (index % columns) * CellSize,
                    y: row * CellSize - _scrollOffset,
                    width: CellSize,
                    height: CellSize);
            }
            private static string GetTwemojiCode(string emoji)
            {
                var codes = new List<string>();

                // Walks the string by code point. Low surrogates are skipped, so ConvertToUtf32
                // reads a surrogate pair once, at its high half.
                foreach (var rune in Enumerable.Range(0, emoji.Length).Where(i => !char.IsLowSurrogate(emoji[i])).Select(i => new { Value = char.ConvertToUtf32(emoji, i) }))
                {
                    // U+FE0F is left out of the name. For example, U+2764 followed by U+FE0F
                    // yields 2764, and several remaining code points are joined with hyphens.
                    if (rune.Value == 0xFE0F)
                    {
                        continue;
                    }

                    codes.Add(rune.Value.ToString("x"));
                }

                return string.Join("-", codes);
            }
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The panel created these bitmaps and disposes them with itself.
                    foreach (var image in _images.Values)
                    {
                        image.Dispose();
                    }

                    _images.Clear();
                }

                base.Dispose(disposing);
            }
        }
    }
}
