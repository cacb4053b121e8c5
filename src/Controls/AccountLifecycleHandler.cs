/*
 * Keeps the account ListBox and a shared avatar cache in step with sessions signing in and out. On
 * sign-in, the session's message, delete and send-success events are wired to the chat and sync
 * handlers, and AddLoggedInAccountAsync then adds a row, caches the avatar and selects the row. On
 * sign-out, the same handlers are unhooked, the unread state is dropped, the row is removed and
 * the avatar is freed. Rows are found by the "[userId]" tag at the end of their text, and a
 * placeholder row stands in whenever the list is empty. The cache dictionary comes from the caller
 * and is changed here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using static TdLib.TdApi;
using File = System.IO.File;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    public sealed class AccountLifecycleHandler
    {
        private readonly Form _owner;
        private readonly ListBox _accountList;
        private readonly AvatarDrawer _avatarDrawer;
        private readonly AccountUnreadManager _accountUnreadManager;
        private readonly ChatMessageUpdateHandler _chatMessageUpdateHandler;
        private readonly MessageSyncHandler _messageSyncHandler;
        /// <summary>
        /// Keyed by Telegram user id. The images stored here are disposed by this class when they
        /// are replaced or when their account is removed.
        /// </summary>
        private readonly Dictionary<long, Image> _accountAvatarCache;
        private readonly Func<User, string> _getUserDisplayName;

        /// <summary>
        /// All eight dependencies are required. The avatar cache is a reference type and is stored
        /// as given, so entries added or removed here are seen by anyone else holding the same
        /// dictionary.
        /// </summary>
        public AccountLifecycleHandler(
            Form owner,
            ListBox accountList,
            AvatarDrawer avatarDrawer,
            AccountUnreadManager accountUnreadManager,
            ChatMessageUpdateHandler chatMessageUpdateHandler,
            MessageSyncHandler messageSyncHandler,
            Dictionary<long, Image> accountAvatarCache,
            Func<User, string> getUserDisplayName)
        {
            _owner =
                owner ??
                throw new ArgumentNullException(nameof(owner));

            _accountList =
                accountList ??
                throw new ArgumentNullException(
                    nameof(accountList));

            _avatarDrawer =
                avatarDrawer ??
                throw new ArgumentNullException(
                    nameof(avatarDrawer));

            _accountUnreadManager =
                accountUnreadManager ??
                throw new ArgumentNullException(
                    nameof(accountUnreadManager));

            _chatMessageUpdateHandler =
                chatMessageUpdateHandler ??
                throw new ArgumentNullException(
                    nameof(chatMessageUpdateHandler));

            _messageSyncHandler =
                messageSyncHandler ??
                throw new ArgumentNullException(
                    nameof(messageSyncHandler));

            _accountAvatarCache =
                accountAvatarCache ??
                throw new ArgumentNullException(
                    nameof(accountAvatarCache));

            _getUserDisplayName =
                getUserDisplayName ??
                throw new ArgumentNullException(
                    nameof(getUserDisplayName));
        }

        /// <summary>
        /// A session without a user is ignored, so no handlers are attached and no row is added for
        /// it.
        /// </summary>
        public async Task HandleAccountAddedAsync(
            TelegramAccountSession session)
        {
            if (session == null ||
                session.User == null)
            {
                return;
            }

            _chatMessageUpdateHandler.AttachSession(
                session);

            // Each handler is removed before it is added, so adding the same session again does
            // not leave two subscriptions to the same handler.
            session.MessagesDeleted -=
                _messageSyncHandler.HandleMessagesDeleted;

            session.MessagesDeleted +=
                _messageSyncHandler.HandleMessagesDeleted;

            session.MessageSendSucceeded -=
                _messageSyncHandler.HandleMessageSendSucceeded;

            session.MessageSendSucceeded +=
                _messageSyncHandler.HandleMessageSendSucceeded;

            await AddLoggedInAccountAsync(
                session,
                session.User);
        }

        /// <summary>
        /// Mirrors HandleAccountAddedAsync. It detaches the same handlers and then drops the
        /// account's unread entry, list row and cached avatar. A session without a user is ignored.
        /// </summary>
        public void HandleAccountRemoved(
            TelegramAccountSession session)
        {
            if (session == null ||
                session.User == null)
            {
                return;
            }

            _chatMessageUpdateHandler.DetachSession(
                session);

            session.MessagesDeleted -=
                _messageSyncHandler.HandleMessagesDeleted;

            session.MessageSendSucceeded -=
                _messageSyncHandler.HandleMessageSendSucceeded;

            long userId =
                session.User.Id;

            _accountUnreadManager.Remove(userId);

            // Scans from the end and stops at the first row carrying the "[id]" tag, so at most
            // one row is removed per call.
            for (int index = _accountList.Items.Count - 1;
                index >= 0;
                index--)
            {
                string text =
                    _accountList.Items[index]?.ToString()
                    ?? "";

                if (!text.Contains($"[{userId}]"))
                {
                    continue;
                }

                _accountList.Items.RemoveAt(index);
                break;
            }

            // The signed-out account's avatar leaves the cache with its row, and its image is freed.
            if (_accountAvatarCache.TryGetValue(userId, out Image avatar))
            {
                _accountAvatarCache.Remove(userId);
                avatar.Dispose();
            }

            // When the last account leaves, the placeholder row is added and selected so the list
            // never shows empty. AddLoggedInAccountAsync recognises that exact text and clears it.
            if (_accountList.Items.Count == 0)
            {
                _accountList.Items.Add(
                    "尚未登录账号");

                _accountList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The avatar path is awaited before the list is touched, so the placeholder and duplicate
        /// checks below act on the list as it is after that await.
        /// </summary>
        private async Task AddLoggedInAccountAsync(
            TelegramAccountSession session,
            User user)
        {
            string displayName =
                _getUserDisplayName(user);

            string avatarPath =
                await _avatarDrawer
                    .GetAccountAvatarPathAsync(
                        session,
                        user);

            string text =
                "🟢 " + displayName;

            // The placeholder is cleared only when it is the single row. For example, the list
            // ["尚未登录账号"] becomes empty before the new account row is added.
            if (_accountList.Items.Count == 1)
            {
                if (_accountList.Items[0]?.ToString()
                    == "尚未登录账号")
                {
                    _accountList.Items.Clear();
                }
            }

            // An account that is already listed returns here, before its avatar is loaded and
            // before the selection or title change.
            for (int index = 0;
                index < _accountList.Items.Count;
                index++)
            {
                string existingText =
                    _accountList.Items[index]?.ToString()
                    ?? "";

                if (existingText.Contains(
                    $"[{user.Id}]"))
                {
                    return;
                }
            }

            // The row text is "🟢 " plus the display name plus " [id]", for example "🟢 Alice [42]".
            // The bracketed id is the key that every other lookup matches on.
            _accountList.Items.Add(
                $"{text} [{user.Id}]");

            if (!string.IsNullOrWhiteSpace(avatarPath)
                && File.Exists(avatarPath))
            {
                // Any failure while reading or decoding the file is swallowed. The row stays in
                // the list, just without a cached avatar.
                try
                {
                    // The file is read fully into memory so it is not held open. The decoded image
                    // is copied into a new Bitmap because an Image from Image.FromStream needs its
                    // stream for its whole life; the copy outlives both using blocks.
                    using (var stream =
                        new MemoryStream(
                            File.ReadAllBytes(
                                avatarPath)))
                    using (Image image =
                        Image.FromStream(stream))
                    {
                        Image bitmap =
                            new Bitmap(image);

                        // A previous avatar for the same user is disposed before it is
                        // overwritten, so its image resources are released rather than orphaned.
                        if (_accountAvatarCache.TryGetValue(
                            user.Id,
                            out Image oldImage))
                        {
                            oldImage.Dispose();
                        }

                        _accountAvatarCache[user.Id] =
                            bitmap;

                        // Invalidate makes the list repaint, so rows can be drawn again with the
                        // newly cached avatar.
                        _accountList.Invalidate();
                    }
                }
                catch (Exception)
                {
                }
            }

            // The new row is the last item, so it becomes the selected account and the window
            // title names it.
            _accountList.SelectedIndex =
                _accountList.Items.Count - 1;

            _owner.Text =
                "Telegram Client - " + displayName;
        }
    }
}
