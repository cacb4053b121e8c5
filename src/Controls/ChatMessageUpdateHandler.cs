using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MessageContent = TdLib.TdApi.MessageContent;
using Message = TdLib.TdApi.Message;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls
{
    using Update = TdLib.TdApi.Update;
    /// <summary>
    /// 聊天列表相关消息更新处理器
    /// </summary>
    public class ChatMessageUpdateHandler : IDisposable
    {
        /// <summary>
        /// 当前聊天消息内容变更事件
        /// </summary>
        public event Action<long, long, MessageContent>? CurrentChatMessageContentChanged;

        /// <summary>
        /// 当前聊天接收到新消息事件
        /// </summary>
        public event Func<TelegramAccountSession, Message, Task>? CurrentChatMessageReceived;

        /// <summary>
        /// 任意账号接收到消息事件
        /// </summary>
        public event Func<TelegramAccountSession, Message, Task>? MessageReceived;

        /// <summary>
        /// 任意账号消息内容更新事件
        /// </summary>
        public event Func<TelegramAccountSession, long, long, MessageContent, Task>? MessageContentChanged;

        /// <summary>
        /// 任意账号消息删除事件
        /// </summary>
        public event Func<TelegramAccountSession, long, long[], Task>? MessagesDeleted;

        private readonly Func<IEnumerable<ChatInfo>> _getChats;
        private readonly Func<long, bool> _isCurrentChat;
        private readonly Func<TelegramAccountSession?> _getCurrentSession;
        private readonly Action _invalidateChatList;
        private readonly AccountUnreadManager _accountUnreadManager;

        private readonly Dictionary<TelegramAccountSession, Func<Update, Task>> _sessionHandlers = new();
        private bool _disposed;

        public ChatMessageUpdateHandler(
            Func<IEnumerable<ChatInfo>> getChats,
            Func<long, bool> isCurrentChat,
            Func<TelegramAccountSession?> getCurrentSession,
            AccountUnreadManager accountUnreadManager,
            Action invalidateChatList)
        {
            _getChats = getChats ?? throw new ArgumentNullException(nameof(getChats));
            _isCurrentChat = isCurrentChat ?? throw new ArgumentNullException(nameof(isCurrentChat));
            _getCurrentSession = getCurrentSession ?? throw new ArgumentNullException(nameof(getCurrentSession));
            _accountUnreadManager = accountUnreadManager ?? throw new ArgumentNullException(nameof(accountUnreadManager));
            _invalidateChatList = invalidateChatList ?? throw new ArgumentNullException(nameof(invalidateChatList));
        }

        /// <summary>
        /// 绑定账号更新监听
        /// </summary>
        public void AttachSession(TelegramAccountSession session)
        {
            if (_disposed)
                return;

            if (session == null)
                return;

            if (_sessionHandlers.ContainsKey(session))
                return;

            Func<Update, Task> handler = update => OnSessionUpdateReceived(session, update);

            _sessionHandlers.Add(session, handler);
            session.TdClient.UpdateReceived += handler;
        }

        /// <summary>
        /// 解绑账号更新监听
        /// </summary>
        public void DetachSession(TelegramAccountSession session)
        {
            if (session == null)
                return;

            if (!_sessionHandlers.TryGetValue(session, out var handler))
                return;

            session.TdClient.UpdateReceived -= handler;
            _sessionHandlers.Remove(session);
        }

        /// <summary>
        /// 处理当前聊天消息内容变化
        /// </summary>
        private void HandleMessageContentUpdate(
            TelegramAccountSession sourceSession,
            Update.UpdateMessageContent update)
        {
            try
            {
                var currentSession = _getCurrentSession();
                if (!ReferenceEquals(sourceSession, currentSession))
                    return;

                if (!_isCurrentChat(update.ChatId))
                    return;

                CurrentChatMessageContentChanged?.Invoke(update.ChatId, update.MessageId, update.NewContent);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 统一处理指定账号的更新
        /// </summary>
        private async Task OnSessionUpdateReceived(
            TelegramAccountSession sourceSession,
            Update update)
        {
            if (_disposed)
                return;

            if (update is Update.UpdateMessageContent contentUpdate)
            {
                HandleMessageContentUpdate(sourceSession, contentUpdate);

                try
                {
                    if (MessageContentChanged != null)
                    {
                        await MessageContentChanged(
                            sourceSession,
                            contentUpdate.ChatId,
                            contentUpdate.MessageId,
                            contentUpdate.NewContent);
                    }
                }
                catch
                {
                }

                return;
            }

            if (update is Update.UpdateDeleteMessages deleteMessagesUpdate)
            {
                if (!deleteMessagesUpdate.IsPermanent)
                    return;

                try
                {
                    if (MessagesDeleted != null)
                    {
                        await MessagesDeleted(
                            sourceSession,
                            deleteMessagesUpdate.ChatId,
                            deleteMessagesUpdate.MessageIds);
                    }
                }
                catch
                {
                }

                return;
            }

            if (update is not Update.UpdateNewMessage newMessageUpdate)
                return;

            var message = newMessageUpdate.Message;
            var chatId = message.ChatId;
            var sourceUserId = sourceSession.User?.Id ?? 0;

            try
            {
                if (MessageReceived != null)
                {
                    await MessageReceived(sourceSession, message);
                }
            }
            catch
            {
            }

            try
            {
                var currentSession = _getCurrentSession();
                var isCurrentAccount = ReferenceEquals(sourceSession, currentSession);
                var isCurrentChat = isCurrentAccount && _isCurrentChat(chatId);

                if (isCurrentAccount && isCurrentChat)
                {
                    try
                    {
                        if (CurrentChatMessageReceived != null)
                        {
                            await CurrentChatMessageReceived(sourceSession, message);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        await sourceSession.MarkChatAsReadAsync(chatId);
                    }
                    catch
                    {
                    }

                    return;
                }

                // A message the account sent itself, from another device, is not unread.
                if (message.IsOutgoing)
                    return;

                if (!isCurrentAccount)
                {
                    _accountUnreadManager.Increment(sourceUserId);
                    _accountUnreadManager.GetUnreadCount(sourceUserId);
                    return;
                }

                var chat = FindChat(chatId);
                if (chat == null)
                    return;

                chat.UnreadCount++;

                try
                {
                    _invalidateChatList();
                }
                catch (InvalidOperationException)
                {
                }
            }
            catch
            {
            }
        }

        private ChatInfo? FindChat(long chatId)
        {
            foreach (var chat in _getChats())
            {
                if (chat.ChatId == chatId)
                {
                    return chat;
                }
            }

            return null;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            foreach (var pair in _sessionHandlers)
            {
                try
                {
                    pair.Key.TdClient.UpdateReceived -= pair.Value;
                }
                catch
                {
                }
            }

            _sessionHandlers.Clear();
        }
    }
}
