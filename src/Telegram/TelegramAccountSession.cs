/*
 * Runs one TDLib client per account. The constructor builds the client wrapper and an
 * AuthorizationManager over the given directories, then subscribes once to authorization and
 * update events. Authorization results go into a single TaskCompletionSource that
 * WaitForAuthorizedUserAsync awaits with a timeout; the first result wins, and an error or Dispose
 * resolves it with null. Incoming TDLib updates are filtered and raised again as the FileUpdated,
 * MessagesDeleted and MessageSendSucceeded events. LoadChatsAsync fetches chat ids, then each chat
 * and its small avatar, and skips chats for which GetChatCategory returns no value. Dispose
 * unsubscribes, disposes the manager and client, and deletes the account directory unless the
 * session was marked persistent.
 */
using static TdLib.TdApi;
using TelegramClient.Models;

namespace TelegramClient.Telegram
{
    using Update = TdLib.TdApi.Update;
    public partial class TelegramAccountSession : IDisposable
    {
        /// <summary>
        /// Set once by Dispose. Public methods then throw ObjectDisposedException, while event
        /// handlers and WaitForAuthorizedUserAsync return quietly.
        /// </summary>
        private bool _disposed;
        private bool _persistent;
        /// <summary>
        /// These guard flags make each Register method subscribe only once, so a handler can never
        /// be attached twice and fire twice per event.
        /// </summary>
        private bool _authorizationEventRegistered;
        private bool _updateEventRegistered;

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the
        /// authorization event handler that sets the result. Only the first TrySetResult counts,
        /// and any later result is ignored.
        /// </summary>
        private readonly TaskCompletionSource<User?> _authorizationCompletion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string AccountId { get; }

        public string DatabaseDirectory { get; }

        public string FilesDirectory { get; }

        public TdClientWrapper TdClient { get; }

        public event Action<TdLib.TdApi.File>? FileUpdated;

        public event Action<TelegramAccountSession, long, long[]>? MessagesDeleted;

        public event Action<TelegramAccountSession, long, long, long>? MessageSendSucceeded;

        public AuthorizationManager AuthorizationManager { get; }

        /// <summary>
        /// OnAuthorizationCompleted sets this before it completes the wait, so a waiter always
        /// finds it filled.
        /// </summary>
        public User? User { get; internal set; }

        public bool IsPersistent => _persistent;

        public TelegramAccountSession(
            string accountId,
            string databaseDirectory,
            string filesDirectory,
            bool persistent = false)
        {
            AccountId = accountId;
            DatabaseDirectory = databaseDirectory;
            FilesDirectory = filesDirectory;
            _persistent = persistent;

            TdClient = new TdClientWrapper();
            // Logging is limited to errors before the client is handed to AuthorizationManager.
            TdClient.SetLogVerbosityLevel(TdLib.Bindings.TdLogLevel.Error);

            AuthorizationManager = new AuthorizationManager(
                TdClient,
                DatabaseDirectory,
                FilesDirectory);

            // Subscribing in the constructor means an authorization result raised at any later
            // time still reaches the TaskCompletionSource.
            RegisterAuthorizationEvents();
            RegisterUpdateEvents();
        }

        public async Task MarkChatAsReadAsync(long chatId)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(TelegramAccountSession));

            try
            {
                var chat = await TdClient.ExecuteAsync<Chat>(
                    new GetChat
                    {
                        ChatId = chatId
                    });

                if (chat == null)
                    return;

                // Only the newest message is viewed, with ForceRead. A chat with no last message
                // (id 0) is left as it is.
                var lastMessageId = chat.LastMessage?.Id ?? 0;

                if (lastMessageId <= 0)
                    return;

                await TdClient.ExecuteAsync<Ok>(
                    new ViewMessages
                    {
                        ChatId = chatId,
                        MessageIds = [lastMessageId],
                        ForceRead = true
                    });
            }
            catch (TdLib.TdException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After this call, Dispose keeps the account directory instead of deleting it.
        /// </summary>
        public void MarkAsPersistent()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(TelegramAccountSession));

            _persistent = true;
        }

        public bool IsAuthorized => AuthorizationManager.IsAuthorized;

        /// <summary>
        /// LoadChatsAsync and GetChatAvatarPathAsync send their requests through here, so every one
        /// of them gets the disposal check first.
        /// </summary>
        public async Task<T> ExecuteAsync<T>(
            Function<T> function)
            where T : TdLib.TdApi.Object
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(TelegramAccountSession));

            return await TdClient.ExecuteAsync(function);
        }

        /// <summary>
        /// When the session is not authorized, this returns an empty list rather than throwing. A
        /// failure on one chat skips only that chat. A failure of GetChats itself reaches the
        /// caller.
        /// </summary>
        public async Task<List<ChatInfo>> LoadChatsAsync(int limit = 200)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(TelegramAccountSession));

            if (!IsAuthorized)
                return [];

            var result = new List<ChatInfo>();

            try
            {
                var getChatsFunc = new GetChats
                {
                    Limit = limit
                };

                var chats = await ExecuteAsync(getChatsFunc);

                if (chats.ChatIds == null || chats.ChatIds.Length == 0)
                    return result;

                foreach (var chatId in chats.ChatIds)
                {
                    // Each await in the loop can outlast a Dispose call. The loop then stops and
                    // returns the chats collected so far.
                    if (_disposed)
                        break;

                    try
                    {
                        var chat = await ExecuteAsync(
                            new GetChat
                            {
                                ChatId = chatId
                            });

                        var category = GetChatCategory(chat);

                        // A chat with no category is left out of the result entirely.
                        if (!category.HasValue)
                            continue;

                        var avatarPath =
                            await GetChatAvatarPathAsync(chat);

                        // An empty or whitespace title is replaced by a fixed placeholder string.
                        var info = new ChatInfo
                        {
                            ChatId = chat.Id,
                            Title =
                                string.IsNullOrWhiteSpace(chat.Title)
                                    ? "(无标题)"
                                    : chat.Title,

                            Category = category.Value,

                            Chat = chat,
                            AvatarPath = avatarPath,
                            UnreadCount = chat.UnreadCount
                        };

                        result.Add(info);
                    }
                    catch (Exception)
                    {
                    }
                }

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task<string?> GetChatAvatarPathAsync(
            Chat chat)
        {
            try
            {
                if (chat.Photo == null)
                    return null;

                // Only the small variant of the chat photo is downloaded.
                var photoFile = chat.Photo.Small;

                if (photoFile == null)
                    return null;

                var fileId = photoFile.Id;

                // Synchronous makes the request return only after the download finishes, so
                // Local.Path points at a complete file. Offset 0 with Limit 0 asks for the whole
                // file, and 32 is the top of TDLib's priority range.
                var downloadedFile = await ExecuteAsync(
                    new DownloadFile
                    {
                        FileId = fileId,
                        Priority = 32,
                        Offset = 0,
                        Limit = 0,
                        Synchronous = true
                    });

                if (downloadedFile.Local == null)
                    return null;

                var localPath = downloadedFile.Local.Path ?? "";

                if (string.IsNullOrWhiteSpace(localPath))
                    return null;

                // The path must exist on disk. Any failure here also yields null, so a missing
                // avatar never stops a chat from loading.
                if (!System.IO.File.Exists(localPath))
                    return null;

                return localPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A cached User returns at once. Otherwise the call races the completion against a delay.
        /// With the default 30000 ms, a login that takes longer returns null, but the later
        /// completion still sets User, so the next call returns it immediately.
        /// </summary>
        public async Task<User?> WaitForAuthorizedUserAsync(
            int timeoutMilliseconds = 30000)
        {
            if (_disposed)
                return null;

            if (User != null)
                return User;

            var completedTask = await Task.WhenAny(
                _authorizationCompletion.Task,
                Task.Delay(timeoutMilliseconds));

            if (completedTask != _authorizationCompletion.Task)
                return null;

            return await _authorizationCompletion.Task;
        }

        private void RegisterAuthorizationEvents()
        {
            if (_authorizationEventRegistered)
                return;

            _authorizationEventRegistered = true;

            AuthorizationManager.AuthorizationCompleted +=
                OnAuthorizationCompleted;

            AuthorizationManager.ErrorOccurred +=
                OnAuthorizationError;
        }

        private void RegisterUpdateEvents()
        {
            if (_updateEventRegistered)
                return;

            _updateEventRegistered = true;

            TdClient.UpdateReceived +=
                OnTdLibUpdateReceived;
        }

        /// <summary>
        /// Only three kinds of update are raised again as events. All other updates end without any
        /// effect.
        /// </summary>
        private async Task OnTdLibUpdateReceived(Update update)
        {
            if (_disposed)
                return;

            try
            {
                if (update is Update.UpdateNewMessage newMessageUpdate)
                {
                    var message = newMessageUpdate.Message;
                    var content = message.Content;

                    if (content is MessageContent.MessageText textContent
                        && textContent.Text?.Text == null)
                    {
                        return;
                    }

                    return;
                }

                if (update is
                    Update.UpdateMessageSendSucceeded sendSucceededUpdate)
                {
                    var message = sendSucceededUpdate.Message;

                    var chatId = message.ChatId;
                    var oldMessageId = sendSucceededUpdate.OldMessageId;
                    var newMessageId = message.Id;

                    // Zero ids and unchanged ids are dropped. Subscribers therefore see only an
                    // actual change from the temporary id to the new message id.
                    if (chatId == 0
                        || oldMessageId == 0
                        || newMessageId == 0
                        || oldMessageId == newMessageId)
                    {
                        return;
                    }

                    MessageSendSucceeded?.Invoke(
                        this,
                        chatId,
                        oldMessageId,
                        newMessageId);

                    return;
                }

                if (update is
                    Update.UpdateMessageContent)
                {
                    return;
                }

                if (update is
                    Update.UpdateDeleteMessages deleteMessagesUpdate)
                {
                    var chatId = deleteMessagesUpdate.ChatId;
                    // A null id array is treated as empty.
                    var messageIds = deleteMessagesUpdate.MessageIds ?? [];

                    // Deletions not flagged as permanent, and deletions with no ids, are not
                    // reported.
                    if (!deleteMessagesUpdate.IsPermanent
                        || messageIds.Length == 0)
                    {
                        return;
                    }

                    MessagesDeleted?.Invoke(
                        this,
                        chatId,
                        messageIds);

                    return;
                }

                if (update is
                    Update.UpdateFile fileUpdate)
                {
                    var file = fileUpdate.File;

                    // Every file update is forwarded without filtering.
                    FileUpdated?.Invoke(file);

                    return;
                }
            }
            catch (Exception)
            {
            }

            await Task.CompletedTask;
        }

        private void OnAuthorizationCompleted(User user)
        {
            if (_disposed)
                return;

            User = user;

            _authorizationCompletion.TrySetResult(user);
        }

        private void OnAuthorizationError(Exception ex)
        {
            if (_disposed)
                return;

            // An error resolves the wait with null. The result can be set only once, so a later
            // successful authorization still sets User, but callers that were already waiting have
            // received null.
            _authorizationCompletion.TrySetResult(null);
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // This flag is set before anything is torn down, so handlers that run during disposal
            // return early.
            _disposed = true;

            AuthorizationManager.AuthorizationCompleted -=
                OnAuthorizationCompleted;

            AuthorizationManager.ErrorOccurred -=
                OnAuthorizationError;

            TdClient.UpdateReceived -=
                OnTdLibUpdateReceived;

            // Any callers still waiting are released with null before the manager and client are
            // disposed.
            _authorizationCompletion.TrySetResult(null);

            AuthorizationManager.Dispose();
            TdClient.Dispose();

            if (!_persistent)
                DeleteTemporaryAccountDirectory();
        }

        private void DeleteTemporaryAccountDirectory()
        {
            try
            {
                // The parent of DatabaseDirectory is deleted recursively, not the database folder
                // alone. For example, ".../acc1/db" removes ".../acc1" and everything in it.
                // Failures are ignored.
                var accountDirectory =
                    Path.GetDirectoryName(DatabaseDirectory);

                if (string.IsNullOrWhiteSpace(accountDirectory))
                    return;

                if (!Directory.Exists(accountDirectory))
                    return;

                Directory.Delete(accountDirectory, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
