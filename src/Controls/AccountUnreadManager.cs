using System;
using System.Collections.Generic;

namespace TelegramClient.Controls
{
    /// <summary>
    /// Counts, per account, the new messages that arrived while another account was current.
    /// Increment is called from TDLib update threads and the rest from the UI thread, so every
    /// access is locked.
    /// </summary>
    public sealed class AccountUnreadManager
    {
        private readonly object _lock = new();
        private readonly Dictionary<long, int> _unreadCounts = new();

        /// <summary>
        /// Raised with the user id after its count changed, outside the lock and on the calling
        /// thread; subscribers marshal to the UI thread themselves.
        /// </summary>
        public event Action<long>? UnreadChanged;

        public void Increment(long userId)
        {
            lock (_lock)
            {
                _unreadCounts.TryGetValue(userId, out var count);
                _unreadCounts[userId] = count + 1;
            }

            UnreadChanged?.Invoke(userId);
        }

        public int GetUnreadCount(long userId)
        {
            lock (_lock)
            {
                _unreadCounts.TryGetValue(userId, out var count);
                return count;
            }
        }

        public void Clear(long userId)
        {
            bool changed;

            lock (_lock)
            {
                changed = _unreadCounts.TryGetValue(userId, out var count) && count != 0;

                if (changed)
                {
                    _unreadCounts[userId] = 0;
                }
            }

            // Clear runs on every account change; only a count that was shown needs a repaint.
            if (changed)
            {
                UnreadChanged?.Invoke(userId);
            }
        }

        public void Remove(long userId)
        {
            bool removed;

            lock (_lock)
            {
                removed = _unreadCounts.Remove(userId);
            }

            if (removed)
            {
                UnreadChanged?.Invoke(userId);
            }
        }
    }
}
