using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelegramClient.Controls
{
    /// <summary>
    /// Draws the 46 px rows of the account list: avatar, name and the unread badge of messages that
    /// arrived while another account was current.
    /// </summary>
    public class AccountListItemDrawer
    {
        private const int AvatarSize = 34;
        private const string OnlineMarker = "🟢";

        private readonly AvatarDrawer _avatarDrawer;
        private readonly AccountUnreadManager _accountUnreadManager;

        public AccountListItemDrawer(
            AvatarDrawer avatarDrawer,
            AccountUnreadManager accountUnreadManager)
        {
            _avatarDrawer =
                avatarDrawer ??
                throw new ArgumentNullException(
                    nameof(avatarDrawer));

            _accountUnreadManager =
                accountUnreadManager ??
                throw new ArgumentNullException(
                    nameof(accountUnreadManager));
        }

        /// <summary>
        /// Runs inside DrawItem, so it never throws.
        /// </summary>
        public void Draw(ListBox listBox, DrawItemEventArgs e, object item)
        {
            try
            {
                Graphics g = e.Graphics;
                Rectangle bounds = e.Bounds;
                string text = item?.ToString() ?? "";

                // The placeholder "尚未登录账号" (and anything else without "[id]") is plain grey
                // text.
                if (!AccountSelectionHandler.TryGetUserId(text, out long userId))
                {
                    g.FillRectangle(Brushes.White, bounds);
                    TextRenderer.DrawText(
                        g,
                        text,
                        listBox.Font,
                        new Rectangle(bounds.X + 10, bounds.Y, bounds.Width - 20, bounds.Height),
                        Color.Gray,
                        TextFormatFlags.Left |
                        TextFormatFlags.VerticalCenter |
                        TextFormatFlags.EndEllipsis |
                        TextFormatFlags.NoPrefix);
                    return;
                }

                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

                using (var backgroundBrush = new SolidBrush(
                    selected ? Color.FromArgb(225, 235, 245) : Color.White))
                {
                    g.FillRectangle(backgroundBrush, bounds);
                }

                var avatarRect = new Rectangle(
                    bounds.X + 8,
                    bounds.Y + (bounds.Height - AvatarSize) / 2,
                    AvatarSize,
                    AvatarSize);

                _avatarDrawer.DrawAccountAvatar(g, userId, avatarRect);

                // "🟢 name [id]": the marker is drawn as a green dot on the avatar, since fonts may
                // lack the emoji, and the id is only the row's key.
                string name = text.Substring(0, text.LastIndexOf('[')).Trim();
                bool online = name.StartsWith(OnlineMarker, StringComparison.Ordinal);

                if (online)
                {
                    name = name.Substring(OnlineMarker.Length).Trim();
                    DrawOnlineDot(g, avatarRect);
                }

                int unreadCount = _accountUnreadManager.GetUnreadCount(userId);
                int textLeft = avatarRect.Right + 10;
                int badgeReservedWidth = unreadCount > 0 ? 36 : 0;

                TextRenderer.DrawText(
                    g,
                    name,
                    listBox.Font,
                    new Rectangle(
                        textLeft,
                        bounds.Y,
                        Math.Max(20, bounds.Right - textLeft - 8 - badgeReservedWidth),
                        bounds.Height),
                    Color.FromArgb(35, 35, 35),
                    TextFormatFlags.Left |
                    TextFormatFlags.VerticalCenter |
                    TextFormatFlags.EndEllipsis |
                    TextFormatFlags.NoPrefix);

                if (unreadCount > 0)
                {
                    DrawUnreadBadge(g, bounds, unreadCount);
                }
            }
            catch
            {
            }
        }

        private static void DrawOnlineDot(Graphics g, Rectangle avatarRect)
        {
            var dotRect = new Rectangle(avatarRect.Right - 10, avatarRect.Bottom - 10, 10, 10);

            SmoothingMode oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (var dotBrush = new SolidBrush(Color.FromArgb(76, 175, 80)))
            using (var borderPen = new Pen(Color.White, 1.5f))
            {
                g.FillEllipse(dotBrush, dotRect);
                g.DrawEllipse(borderPen, dotRect);
            }

            g.SmoothingMode = oldMode;
        }

        /// <summary>
        /// The same badge as ChatListItemDrawer's, vertically centred in the shorter row.
        /// </summary>
        private static void DrawUnreadBadge(Graphics g, Rectangle bounds, int unreadCount)
        {
            var unreadText = unreadCount > 99 ? "99+" : unreadCount.ToString();

            using var unreadFont = new Font("Microsoft YaHei", 8.5f, FontStyle.Bold);

            var textSize = TextRenderer.MeasureText(
                unreadText,
                unreadFont,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix);

            var badgeWidth = Math.Max(22, textSize.Width + 10);
            var badgeHeight = 20;

            var badgeRect = new Rectangle(
                bounds.Right - badgeWidth - 10,
                bounds.Y + (bounds.Height - badgeHeight) / 2,
                badgeWidth,
                badgeHeight);

            SmoothingMode oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using var badgeBrush = new SolidBrush(Color.FromArgb(90, 150, 220));
            using var badgePath = ChatListItemDrawer.CreateRoundedRectanglePath(badgeRect, badgeHeight / 2);
            g.FillPath(badgeBrush, badgePath);

            g.SmoothingMode = oldMode;

            using var textBrush = new SolidBrush(Color.White);
            using var sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            g.DrawString(unreadText, unreadFont, textBrush, badgeRect, sf);
        }
    }
}
