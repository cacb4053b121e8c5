using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using TdLib;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    /// <summary>
    /// Draws round chat and account avatars from the image caches MainForm holds, with a coloured
    /// circle and the first character of the name when there is no photo, and downloads account
    /// photos.
    /// </summary>
    public class AvatarDrawer
    {
        private static readonly Color[] FallbackColors =
        {
            Color.FromArgb(229, 115, 115),
            Color.FromArgb(240, 154, 80),
            Color.FromArgb(149, 117, 205),
            Color.FromArgb(100, 181, 100),
            Color.FromArgb(77, 182, 172),
            Color.FromArgb(79, 155, 223),
            Color.FromArgb(240, 98, 146)
        };

        private readonly Dictionary<long, Image> _accountAvatarCache;
        private readonly Dictionary<long, Image> _chatAvatarCache;
        private readonly TelegramAccountManager _accountManager;

        public AvatarDrawer(
            Dictionary<long, Image> accountAvatarCache,
            Dictionary<long, Image> chatAvatarCache,
            TelegramAccountManager accountManager)
        {
            _accountAvatarCache =
                accountAvatarCache ??
                throw new ArgumentNullException(
                    nameof(accountAvatarCache));

            _chatAvatarCache =
                chatAvatarCache ??
                throw new ArgumentNullException(
                    nameof(chatAvatarCache));

            _accountManager =
                accountManager ??
                throw new ArgumentNullException(
                    nameof(accountManager));
        }

        /// <summary>
        /// Runs inside DrawItem, so it never throws.
        /// </summary>
        public void DrawChatAvatar(Graphics g, ChatInfo chat, Rectangle rect)
        {
            try
            {
                Image? image = GetChatImage(chat);

                if (image != null)
                {
                    DrawRoundImage(g, image, rect);
                }
                else
                {
                    DrawInitial(g, chat.ChatId, chat.Title, rect);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws the photo AccountLifecycleHandler put in the account cache, or the first
        /// character of the account's name. Never throws.
        /// </summary>
        public void DrawAccountAvatar(Graphics g, long userId, Rectangle rect)
        {
            try
            {
                if (_accountAvatarCache.TryGetValue(userId, out Image image))
                {
                    DrawRoundImage(g, image, rect);
                    return;
                }

                TdApi.User? user =
                    _accountManager.GetSession(userId)?.User;

                string name =
                    ((user?.FirstName ?? "") + " " + (user?.LastName ?? "")).Trim();

                DrawInitial(
                    g,
                    userId,
                    string.IsNullOrWhiteSpace(name) ? userId.ToString() : name,
                    rect);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Downloads the user's small profile photo the way TelegramAccountSession does for chat
        /// photos. Answers "" when there is none or the download fails, never throwing: the caller
        /// runs from an async void event handler.
        /// </summary>
        public async Task<string> GetAccountAvatarPathAsync(
            TelegramAccountSession session,
            TdApi.User user)
        {
            try
            {
                TdApi.File? photoFile =
                    user.ProfilePhoto?.Small;

                if (photoFile == null)
                {
                    return "";
                }

                // Limit 0 with Offset 0 asks for the whole file; Synchronous returns only once it
                // is downloaded.
                TdApi.File downloadedFile = await session.ExecuteAsync(
                    new TdApi.DownloadFile
                    {
                        FileId = photoFile.Id,
                        Priority = 32,
                        Offset = 0,
                        Limit = 0,
                        Synchronous = true
                    });

                string localPath =
                    downloadedFile.Local?.Path ?? "";

                return File.Exists(localPath) ? localPath : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Loads the chat photo once into the chat cache. The bytes are copied into memory first so
        /// the file is not kept locked.
        /// </summary>
        private Image? GetChatImage(ChatInfo chat)
        {
            if (_chatAvatarCache.TryGetValue(chat.ChatId, out Image cached))
            {
                return cached;
            }

            if (string.IsNullOrWhiteSpace(chat.AvatarPath) ||
                !File.Exists(chat.AvatarPath))
            {
                return null;
            }

            try
            {
                using (var stream = new MemoryStream(File.ReadAllBytes(chat.AvatarPath)))
                using (Image image = Image.FromStream(stream))
                {
                    Image bitmap = new Bitmap(image);
                    _chatAvatarCache[chat.ChatId] = bitmap;
                    return bitmap;
                }
            }
            catch (Exception)
            {
                // An unreadable file gets the initial instead.
                return null;
            }
        }

        private static void DrawRoundImage(Graphics g, Image image, Rectangle rect)
        {
            // A texture brush scaled into the rectangle gives a smooth round edge, which clipping
            // would not.
            using var brush = new TextureBrush(image, WrapMode.Clamp);
            brush.ScaleTransform(
                (float)rect.Width / image.Width,
                (float)rect.Height / image.Height);
            brush.TranslateTransform(rect.X, rect.Y, MatrixOrder.Append);

            SmoothingMode oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, rect);
            g.SmoothingMode = oldMode;
        }

        private static void DrawInitial(Graphics g, long id, string? title, Rectangle rect)
        {
            Color color =
                FallbackColors[(int)(Math.Abs(id % FallbackColors.Length))];

            SmoothingMode oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (var brush = new SolidBrush(color))
            {
                g.FillEllipse(brush, rect);
            }

            g.SmoothingMode = oldMode;

            // A title can start with an emoji or a surrogate pair, so the first text element is
            // taken, not the first char.
            string text = (title ?? "").Trim();
            string initial =
                text.Length == 0
                    ? "?"
                    : StringInfo.GetNextTextElement(text).ToUpperInvariant();

            using var font = new Font(
                "Microsoft YaHei",
                Math.Max(6f, rect.Height * 0.4f),
                FontStyle.Bold,
                GraphicsUnit.Pixel);

            TextRenderer.DrawText(
                g,
                initial,
                font,
                rect,
                Color.White,
                TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine);
        }
    }
}
