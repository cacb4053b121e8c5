using System.Drawing;
using System.Drawing.Drawing2D;
using TelegramClient.Models;

namespace TelegramClient.Controls
{
    /// <summary>
    /// 聊天列表项自绘器。
    /// </summary>
    public class ChatListItemDrawer
    {
        private readonly AvatarDrawer _avatarDrawer;

        public const int ItemHeight = 68;
        public const int AvatarSize = 48;

        public ChatListItemDrawer(AvatarDrawer avatarDrawer)
        {
            _avatarDrawer = avatarDrawer;
        }

        public void Draw(Graphics g, Rectangle bounds, ChatInfo chat, bool selected)
        {
            if (selected)
            {
                using var selectedBrush = new SolidBrush(Color.FromArgb(225, 235, 245));
                g.FillRectangle(selectedBrush, bounds);
            }
            else
            {
                using var normalBrush = new SolidBrush(Color.White);
                g.FillRectangle(normalBrush, bounds);
            }

            var avatarX = bounds.X + 10;
            var avatarY = bounds.Y + (bounds.Height - AvatarSize) / 2;
            var avatarRect = new Rectangle(avatarX, avatarY, AvatarSize, AvatarSize);
            _avatarDrawer.DrawChatAvatar(g, chat, avatarRect);

            var textLeft = avatarRect.Right + 12;
            var badgeReservedWidth = chat.UnreadCount > 0 ? 32 : 0;
            var textWidth = bounds.Right - textLeft - 10 - badgeReservedWidth;
            if (textWidth < 50)
            {
                textWidth = 50;
            }

            var title = string.IsNullOrWhiteSpace(chat.Title) ? "(无标题)" : chat.Title;

            using var titleFont = new Font("Microsoft YaHei", 10.5f, FontStyle.Regular);
            var titleRect = new Rectangle(
                textLeft,
                bounds.Y + 12,
                textWidth,
                24);

            TextRenderer.DrawText(
                g,
                title,
                titleFont,
                titleRect,
                Color.FromArgb(35, 35, 35),
                TextFormatFlags.Left |
                TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis |
                TextFormatFlags.NoPrefix);

            var chatTypeText = chat.CategoryName;
            using var tagFont = new Font("Microsoft YaHei", 8.5f, FontStyle.Regular);

            var tagColor = chat.Category switch
            {
                ChatCategory.Private => Color.FromArgb(100, 140, 100),
                ChatCategory.Group => Color.FromArgb(90, 120, 160),
                ChatCategory.Channel => Color.FromArgb(120, 100, 160),
                _ => Color.Gray
            };

            var typeRect = new Rectangle(
                textLeft,
                bounds.Y + 38,
                textWidth,
                18);

            TextRenderer.DrawText(
                g,
                chatTypeText,
                tagFont,
                typeRect,
                tagColor,
                TextFormatFlags.Left |
                TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis |
                TextFormatFlags.NoPrefix);

            if (chat.UnreadCount > 0)
            {
                var unreadText = chat.UnreadCount > 99 ? "99+" : chat.UnreadCount.ToString();

                using var unreadFont = new Font("Microsoft YaHei", 8.5f, FontStyle.Bold);

                var textSize = TextRenderer.MeasureText(
                    unreadText,
                    unreadFont,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix);

                var badgeWidth = Math.Max(22, textSize.Width + 10);
                var badgeHeight = 20;
                var badgeX = bounds.Right - badgeWidth - 10;
                var badgeY = bounds.Y + 10;

                var badgeRect = new Rectangle(
                    badgeX,
                    badgeY,
                    badgeWidth,
                    badgeHeight);

                using var badgeBrush = new SolidBrush(Color.FromArgb(90, 150, 220));
                using var badgePath = CreateRoundedRectanglePath(badgeRect, badgeHeight / 2);
                g.FillPath(badgeBrush, badgePath);

                using var textBrush = new SolidBrush(Color.White);
                using var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };

                g.DrawString(unreadText, unreadFont, textBrush, badgeRect, sf);
            }

            using var separatorPen = new Pen(Color.FromArgb(235, 235, 235), 1);
            g.DrawLine(separatorPen, textLeft, bounds.Bottom - 1, bounds.Right - 8, bounds.Bottom - 1);
        }

        internal static GraphicsPath CreateRoundedRectanglePath(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            var diameter = radius * 2;
            var arc = new Rectangle(rect.X, rect.Y, diameter, diameter);

            path.AddArc(arc, 180, 90);

            arc.X = rect.Right - diameter;
            path.AddArc(arc, 270, 90);

            arc.Y = rect.Bottom - diameter;
            path.AddArc(arc, 0, 90);

            arc.X = rect.X;
            path.AddArc(arc, 90, 90);

            path.CloseFigure();
            return path;
        }
    }
}
