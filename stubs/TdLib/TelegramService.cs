// Stand-in for the Telegram service behind TDLib: one per process, shared by every TdClient in it (each
// client is one device). It signs devices in by QR code, with the phone's confirmation stood in for after
// TDLIB_STANDIN_QR_DELAY seconds, answers the TdApi functions on its ServiceState and pushes to each
// device the updates TDLib would push; what one device does reaches the other members' devices
// TDLIB_STANDIN_DELIVERY_DELAY seconds later. File downloads are in TelegramService.Files.cs.
#nullable disable

using System.Globalization;
using System.Security.Cryptography;
using static TdLib.TdApi;

namespace TdLib
{
    internal partial class TelegramService
    {
        // Written into a device's database directory on sign-in; its presence restores the sign-in.
        private const string SignInRecordName = "tdlib-standin-signin.txt";

        private static readonly Lazy<TelegramService> _instance = new Lazy<TelegramService>(() => new TelegramService());

        private readonly object _lock = new object();
        private readonly Dictionary<TdClient, Device> _devices = new Dictionary<TdClient, Device>();
        private readonly string _dataDirectory;
        private readonly string _stateDirectory;
        private readonly double _qrDelaySeconds;
        private readonly double _deliveryDelaySeconds;
        // Changes not yet delivered to the other members' devices, oldest first.
        private readonly List<HeldChange> _held = new List<HeldChange>();
        private readonly ServiceState _state;

        public static TelegramService Instance => _instance.Value;

        private TelegramService()
        {
            _dataDirectory = Path.Combine(AppContext.BaseDirectory, "TdLibStandIn");
            var stateDirectory = Environment.GetEnvironmentVariable("TDLIB_STANDIN_STATE");
            _stateDirectory = string.IsNullOrEmpty(stateDirectory)
                ? Path.Combine(AppContext.BaseDirectory, "tdlib-standin")
                : stateDirectory;
            _qrDelaySeconds = double.TryParse(Environment.GetEnvironmentVariable("TDLIB_STANDIN_QR_DELAY"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var delay) ? delay : 3;
            _deliveryDelaySeconds = double.TryParse(Environment.GetEnvironmentVariable("TDLIB_STANDIN_DELIVERY_DELAY"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out delay) ? delay : 0;
            _state = ServiceState.Load(_stateDirectory, _dataDirectory);
        }

        private class Device
        {
            public TdClient Client;
            public AuthorizationState State = new AuthorizationState.AuthorizationStateWaitTdlibParameters();
            public string DatabaseDirectory;
            public string FilesDirectory;
            // The account signed in, or waiting for its password.
            public long UserId;
            public string QrToken;
            public readonly Dictionary<int, Download> Downloads = new Dictionary<int, Download>();
        }

        // What one user's device did to a chat's messages. Until it is delivered, the other members see
        // the messages it touched as they were before.
        private class HeldChange
        {
            public long ActorId;
            public long ChatId;
            public long[] MessageIds;
            public StoredMessage[] Before;
            // The update for one device, or null when it has none.
            public Func<Device, Update> Compose;
        }

        public void Connect(TdClient client)
        {
            Device device;
            lock (_lock)
            {
                device = new Device { Client = client };
                _devices.Add(client, device);
            }
            _ = StartAsync(device);
        }

        public void Disconnect(TdClient client)
        {
            lock (_lock)
            {
                _devices.Remove(client);
            }
        }

        private async Task StartAsync(Device device)
        {
            // As TDLib's first updates, these arrive a moment after the client is created, once its
            // owner has subscribed.
            await Task.Delay(100);
            lock (_lock)
            {
                if (!_devices.ContainsKey(device.Client))
                {
                    return;
                }
                Push(device, new Update.UpdateAuthorizationState { AuthorizationState = device.State });
                Push(device, new Update.UpdateConnectionState { State = new ConnectionState.ConnectionStateConnecting() });
            }
        }

        public async Task<TdApi.Object> ExecuteAsync(TdClient client, TdApi.Object function)
        {
            switch (function)
            {
                // The request's OtherUserIds are ignored in this stub, while TDLib takes them as
                // the accounts already signed in on the app. Instead, the stub picks an account by
                // looking at its own ready devices when it confirms.
                case RequestQrCodeAuthentication _:
                    return await RequestQrCodeAuthenticationAsync(client);
                case DownloadFile downloadFile:
                    return await DownloadFileAsync(client, downloadFile);
            }

            lock (_lock)
            {
                if (!_devices.TryGetValue(client, out var device))
                {
                    throw Error(500, "Request aborted");
                }
                switch (function)
                {
                    // Only DatabaseDirectory and FilesDirectory are read. The API id, API hash and
                    // the other TDLib parameters, which TDLib uses, are ignored in this stub.
                    case SetTdlibParameters setTdlibParameters:
                        return SetTdlibParameters(device, setTdlibParameters);
                    case CheckAuthenticationPassword checkPassword:
                        return CheckAuthenticationPassword(device, checkPassword);
                }

                if (!(device.State is AuthorizationState.AuthorizationStateReady))
                {
                    throw Error(401, "Unauthorized");
                }
                var userId = device.UserId;
                switch (function)
                {
                    case GetMe _:
                        return ComposeUser(device, FindUser(userId));
                    case LogOut _:
                        return LogOut(device);
                    case GetUser getUser:
                        return ComposeUser(device, _state.Users.FirstOrDefault(u => u.Id == getUser.UserId)
                            ?? throw Error(400, "User not found"));
                    case GetChats getChats:
                        // The chat list argument is ignored here, so the main and archive lists
                        // get the same answer. TDLib answers from the list that is asked for.
                        return GetChats(userId, getChats.Limit);
                    case GetChat getChat:
                        return ComposeChat(device, ResolveChat(userId, getChat.ChatId));
                    case GetMessage getMessage:
                        return ComposeMessage(device, FindMessage(ResolveChat(userId, getMessage.ChatId), getMessage.MessageId, userId)
                            ?? throw Error(404, "Not Found"));
                    case GetChatHistory getChatHistory:
                        // OnlyLocal is ignored in this stub, so the answer is the same either way.
                        // In TDLib it limits the answer to messages already stored on the device.
                        return GetChatHistory(device, getChatHistory);
                    case ViewMessages viewMessages:
                        return ViewMessages(userId, viewMessages);
                    case SearchChatMembers searchChatMembers:
                        // The Filter argument is ignored here, so only the query text narrows the
                        // members. TDLib can also restrict the result to administrators, bots,
                        // banned members and other groups.
                        return SearchChatMembers(userId, searchChatMembers);
                    case SendMessage sendMessage:
                        return SendMessage(device, sendMessage);
                    case EditMessageText editMessageText:
                        return EditMessageText(device, editMessageText);
                    case DeleteMessages deleteMessages:
                        return DeleteMessages(device, deleteMessages);
                    default:
                        throw Error(400, "Method " + function.GetType().Name + " is not supported");
                }
            }
        }

        private static TdException Error(int code, string message)
        {
            return new TdException(new TdApi.Error { Code = code, Message = message });
        }

        private static int Now()
        {
            return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // Called with the lock held, so every device gets its updates in the order they happened.
        private void Push(Device device, Update update)
        {
            device.Client.Send(update);
        }

        // The actor's own devices (but the one left out) get the change at once, the other members' devices
        // after the delivery delay.
        private void Deliver(HeldChange change, Device except = null)
        {
            PushChange(change, d => d != except && d.UserId == change.ActorId);
            if (_deliveryDelaySeconds <= 0)
            {
                PushToOthers(change);
                return;
            }
            _held.Add(change);
            _ = DeliverLaterAsync(change);
        }

        private async Task DeliverLaterAsync(HeldChange change)
        {
            await Task.Delay(TimeSpan.FromSeconds(_deliveryDelaySeconds));
            lock (_lock)
            {
                // The changes held before this one are due too, and go first.
                var count = _held.IndexOf(change) + 1;
                var due = _held.GetRange(0, count);
                _held.RemoveRange(0, count);
                due.ForEach(PushToOthers);
            }
        }

        private void PushToOthers(HeldChange change)
        {
            var chat = _state.Chats.First(c => c.Id == change.ChatId);
            PushChange(change, d => d.UserId != change.ActorId && chat.Members.Contains(d.UserId));
        }

        private void PushChange(HeldChange change, Func<Device, bool> toDevice)
        {
            foreach (var device in _devices.Values.Where(d => IsReady(d) && toDevice(d)))
            {
                var update = change.Compose(device);
                if (update != null)
                {
                    Push(device, update);
                }
            }
        }

        private void SetState(Device device, AuthorizationState state)
        {
            device.State = state;
            Push(device, new Update.UpdateAuthorizationState { AuthorizationState = state });
        }

        private bool IsReady(Device device)
        {
            return _devices.ContainsKey(device.Client) && device.State is AuthorizationState.AuthorizationStateReady;
        }

        // Sign-in

        private Ok SetTdlibParameters(Device device, SetTdlibParameters parameters)
        {
            if (!(device.State is AuthorizationState.AuthorizationStateWaitTdlibParameters))
            {
                throw Error(400, "Unexpected setTdlibParameters");
            }
            device.DatabaseDirectory = parameters.DatabaseDirectory;
            device.FilesDirectory = parameters.FilesDirectory;
            Directory.CreateDirectory(device.DatabaseDirectory);
            Directory.CreateDirectory(device.FilesDirectory);

            var recordPath = Path.Combine(device.DatabaseDirectory, SignInRecordName);
            var userId = System.IO.File.Exists(recordPath) && long.TryParse(System.IO.File.ReadAllText(recordPath).Trim(), out var id) ? id : 0;
            if (_state.Users.Any(u => u.Id == userId))
            {
                device.UserId = userId;
                SetState(device, new AuthorizationState.AuthorizationStateReady());
            }
            else
            {
                SetState(device, new AuthorizationState.AuthorizationStateWaitPhoneNumber());
            }
            Push(device, new Update.UpdateConnectionState { State = new ConnectionState.ConnectionStateReady() });
            return new Ok();
        }

        private async Task<TdApi.Object> RequestQrCodeAuthenticationAsync(TdClient client)
        {
            lock (_lock)
            {
                CheckQrCodeAllowed(client);
            }
            // The login token comes from the server, a round trip away.
            await Task.Delay(300);
            string token;
            lock (_lock)
            {
                var device = CheckQrCodeAllowed(client);
                var bytes = new byte[32];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(bytes);
                }
                token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                device.QrToken = token;
                SetState(device, new AuthorizationState.AuthorizationStateWaitOtherDeviceConfirmation { Link = "tg://login?token=" + token });
                _ = ConfirmQrCodeLaterAsync(device, token);
            }
            return new Ok();
        }

        private Device CheckQrCodeAllowed(TdClient client)
        {
            if (!_devices.TryGetValue(client, out var device))
            {
                throw Error(500, "Request aborted");
            }
            if (!(device.State is AuthorizationState.AuthorizationStateWaitPhoneNumber
                || device.State is AuthorizationState.AuthorizationStateWaitOtherDeviceConfirmation))
            {
                throw Error(400, "Unexpected requestQrCodeAuthentication");
            }
            return device;
        }

        // The phone that scans the code: it confirms as the first account no device here is signed in as
        // (or the first account when all are), as someone adding their next account would.
        private async Task ConfirmQrCodeLaterAsync(Device device, string token)
        {
            await Task.Delay(TimeSpan.FromSeconds(_qrDelaySeconds));
            lock (_lock)
            {
                if (!_devices.ContainsKey(device.Client) || device.QrToken != token
                    || !(device.State is AuthorizationState.AuthorizationStateWaitOtherDeviceConfirmation))
                {
                    return;
                }
                var accounts = _state.Users.Where(u => u.CanSignIn).ToList();
                var user = accounts.FirstOrDefault(u => !_devices.Values.Any(d => IsReady(d) && d.UserId == u.Id)) ?? accounts[0];
                device.QrToken = null;
                device.UserId = user.Id;
                if (string.IsNullOrEmpty(user.Password))
                {
                    SignIn(device);
                }
                else
                {
                    SetState(device, new AuthorizationState.AuthorizationStateWaitPassword());
                }
            }
        }

        private Ok CheckAuthenticationPassword(Device device, CheckAuthenticationPassword check)
        {
            if (!(device.State is AuthorizationState.AuthorizationStateWaitPassword))
            {
                throw Error(400, "Unexpected checkAuthenticationPassword");
            }
            if (check.Password != _state.Users.First(u => u.Id == device.UserId).Password)
            {
                throw Error(400, "PASSWORD_HASH_INVALID");
            }
            SignIn(device);
            return new Ok();
        }

        private void SignIn(Device device)
        {
            System.IO.File.WriteAllText(Path.Combine(device.DatabaseDirectory, SignInRecordName), device.UserId.ToString(CultureInfo.InvariantCulture));
            SetState(device, new AuthorizationState.AuthorizationStateReady());
        }

        private Ok LogOut(Device device)
        {
            // In this stub the device moves straight to Closing, with no
            // AuthorizationStateLoggingOut step. TDLib sends LoggingOut first after logOut.
            SetState(device, new AuthorizationState.AuthorizationStateClosing());
            System.IO.File.Delete(Path.Combine(device.DatabaseDirectory, SignInRecordName));
            device.UserId = 0;
            SetState(device, new AuthorizationState.AuthorizationStateClosed());
            return new Ok();
        }

        // Users and chats

        private StoredUser FindUser(long userId)
        {
            return _state.Users.First(u => u.Id == userId);
        }

        private User ComposeUser(Device device, StoredUser user)
        {
            var avatar = user.Avatar == 0 ? null : ComposeFile(device, FindFile(user.Avatar));
            return new User
            {
                Id = user.Id,
                FirstName = user.FirstName ?? "",
                LastName = user.LastName ?? "",
                Usernames = new Usernames { ActiveUsernames = string.IsNullOrEmpty(user.Username) ? new string[0] : new[] { user.Username } },
                ProfilePhoto = avatar == null ? null : new ProfilePhoto { Small = avatar }
            };
        }

        // A private chat is seen by each side under the other user's id.
        private StoredChat ResolveChat(long userId, long chatId)
        {
            var chat = chatId > 0
                ? _state.Chats.FirstOrDefault(c => c.Type == "private" && chatId != userId && c.Members.Contains(userId) && c.Members.Contains(chatId))
                : _state.Chats.FirstOrDefault(c => c.Type != "private" && c.Id == chatId && c.Members.Contains(userId));
            return chat ?? throw Error(400, "Chat not found");
        }

        private static long ViewerChatId(StoredChat chat, long userId)
        {
            return chat.Type == "private" ? chat.Members.First(m => m != userId) : chat.Id;
        }

        private IEnumerable<StoredMessage> VisibleMessages(StoredChat chat, long userId)
        {
            var messages = _state.Messages.Where(m => m.ChatId == chat.Id);
            // Changes not yet delivered to this user are undone, newest first.
            foreach (var change in _held.Where(c => c.ChatId == chat.Id && c.ActorId != userId).Reverse())
            {
                messages = messages.Where(m => !change.MessageIds.Contains(m.Id)).Concat(change.Before).OrderBy(m => m.Id).ToList();
            }
            return messages.Where(m => !m.HiddenFor.Contains(userId));
        }

        private StoredMessage FindMessage(StoredChat chat, long messageId, long userId)
        {
            return VisibleMessages(chat, userId).FirstOrDefault(m => m.Id == messageId);
        }

        private Chats GetChats(long userId, int limit)
        {
            var chats = _state.Chats
                .Where(c => c.Members.Contains(userId))
                .Select(c => (Chat: c, Last: VisibleMessages(c, userId).LastOrDefault()))
                .Where(x => x.Last != null)
                .OrderByDescending(x => x.Last.Date)
                .ThenByDescending(x => x.Last.Id)
                .Select(x => ViewerChatId(x.Chat, userId))
                .ToList();
            return new Chats { ChatIds = chats.Take(limit).ToArray() };
        }

        private Chat ComposeChat(Device device, StoredChat chat)
        {
            var userId = device.UserId;
            var other = chat.Type == "private" ? FindUser(ViewerChatId(chat, userId)) : null;
            var photoId = other != null ? other.Avatar : chat.Photo;
            var photo = photoId == 0 ? null : ComposeFile(device, FindFile(photoId));
            var last = VisibleMessages(chat, userId).LastOrDefault();
            chat.ReadUpTo.TryGetValue(userId, out var readUpTo);
            var type = chat.Type == "private" ? new ChatType.ChatTypePrivate()
                : chat.Type == "basicGroup" ? new ChatType.ChatTypeBasicGroup()
                : (ChatType)new ChatType.ChatTypeSupergroup { IsChannel = chat.Type == "channel" };
            return new Chat
            {
                Id = ViewerChatId(chat, userId),
                Type = type,
                Title = other != null ? (other.FirstName + " " + other.LastName).Trim() : chat.Title,
                Photo = photo == null ? null : new ChatPhotoInfo { Small = photo },
                LastMessage = last == null ? null : ComposeMessage(device, last),
                UnreadCount = VisibleMessages(chat, userId).Count(m => m.SenderId != userId && m.Id > readUpTo)
            };
        }

        private ChatMembers SearchChatMembers(long userId, SearchChatMembers search)
        {
            var query = search.Query ?? "";
            return new ChatMembers
            {
                Members = ResolveChat(userId, search.ChatId).Members
                    .Select(FindUser)
                    .Where(u => (u.FirstName + " " + u.LastName + " " + u.Username).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(search.Limit)
                    .Select(u => new ChatMember { MemberId = new MessageSender.MessageSenderUser { UserId = u.Id } })
                    .ToArray()
            };
        }

        // Messages

        private Message ComposeMessage(Device device, StoredMessage message)
        {
            var chat = _state.Chats.First(c => c.Id == message.ChatId);
            var chatId = ViewerChatId(chat, device.UserId);
            // SendingState, the can-be-edited style flags and reply markup are left unset. So the
            // pending message that SendMessage returns carries no pending sending state, unlike
            // TDLib, which marks it as being sent.
            return new Message
            {
                Id = message.Id,
                // Channel posts are signed by the channel, not by the admin who wrote them.
                SenderId = chat.Type == "channel"
                    ? (MessageSender)new MessageSender.MessageSenderChat { ChatId = chat.Id }
                    : new MessageSender.MessageSenderUser { UserId = message.SenderId },
                ChatId = chatId,
                IsOutgoing = message.SenderId == device.UserId,
                Date = message.Date,
                EditDate = message.EditDate,
                ReplyTo = message.ReplyToId == 0 ? null : new MessageReplyTo.MessageReplyToMessage { ChatId = chatId, MessageId = message.ReplyToId },
                Content = ComposeContent(device, message)
            };
        }

        private MessageContent ComposeContent(Device device, StoredMessage message)
        {
            var text = new FormattedText
            {
                Text = message.Text ?? "",
                Entities = (message.Entities ?? new List<StoredEntity>())
                    .Select(e => new TextEntity { Offset = e.Offset, Length = e.Length, Type = new TextEntityType.TextEntityTypeMentionName { UserId = e.UserId } })
                    .ToArray()
            };
            if (message.Kind == "text")
            {
                return new MessageContent.MessageText { Text = text };
            }
            var stored = FindFile(message.FileId);
            var file = ComposeFile(device, stored);
            switch (message.Kind)
            {
                case "photo":
                    return new MessageContent.MessagePhoto
                    {
                        Photo = new Photo { Sizes = new[] { new PhotoSize { Photo = file, Width = message.Width, Height = message.Height } } },
                        Caption = text
                    };
                case "video":
                    return new MessageContent.MessageVideo
                    {
                        Video = new Video { Duration = message.Duration, Width = message.Width, Height = message.Height, FileName = stored.Name, MimeType = message.MimeType, Video_ = file },
                        Caption = text
                    };
                case "voice":
                    return new MessageContent.MessageVoiceNote
                    {
                        VoiceNote = new VoiceNote { Duration = message.Duration, MimeType = message.MimeType, Voice = file },
                        Caption = text
                    };
                case "document":
                    return new MessageContent.MessageDocument
                    {
                        Document = new Document { FileName = stored.Name, MimeType = message.MimeType, Document_ = file },
                        Caption = text
                    };
            }
            var sticker = new Sticker
            {
                Width = message.Width,
                Height = message.Height,
                Emoji = message.Emoji ?? "",
                Sticker_ = file
            };
            if (message.Kind == "sticker")
            {
                return new MessageContent.MessageSticker { Sticker = sticker };
            }
            return new MessageContent.MessageAnimatedEmoji
            {
                AnimatedEmoji = new AnimatedEmoji { Sticker = sticker, StickerWidth = message.Width, StickerHeight = message.Height },
                Emoji = message.Emoji ?? ""
            };
        }

        // As TDLib: newest first, starting with the first message older than FromMessageId (0 = the newest
        // message); a negative Offset starts that many messages newer, so -1 includes FromMessageId itself.
        private Messages GetChatHistory(Device device, GetChatHistory request)
        {
            // The answer is every visible message up to Limit at once. TDLib may return fewer
            // messages than asked for even when more exist.
            var newestFirst = VisibleMessages(ResolveChat(device.UserId, request.ChatId), device.UserId).Reverse().ToList();
            var start = request.FromMessageId == 0 ? 0 : newestFirst.TakeWhile(m => m.Id >= request.FromMessageId).Count();
            return new Messages
            {
                Messages_ = newestFirst.Skip(Math.Max(0, start + request.Offset)).Take(request.Limit)
                    .Select(m => ComposeMessage(device, m))
                    .ToArray()
            };
        }

        private Ok ViewMessages(long userId, ViewMessages view)
        {
            var chat = ResolveChat(userId, view.ChatId);
            chat.ReadUpTo.TryGetValue(userId, out var readUpTo);
            var newest = (view.MessageIds ?? new long[0]).DefaultIfEmpty(0).Max();
            if (newest > readUpTo)
            {
                chat.ReadUpTo[userId] = newest;
                _state.Save();
            }
            return new Ok();
        }

        private Message SendMessage(Device device, SendMessage send)
        {
            var userId = device.UserId;
            var chat = ResolveChat(userId, send.ChatId);
            if (chat.Type == "channel" && !chat.Admins.Contains(userId))
            {
                throw Error(400, "Have no write access to the chat");
            }
            // The answer is a pending message under a temporary id; the server's id comes with
            // UpdateMessageSendSucceeded.
            var message = new StoredMessage { Id = _state.NextMessageId++, ChatId = chat.Id, SenderId = userId, Date = Now() };
            if (send.ReplyTo is InputMessageReplyTo.InputMessageReplyToMessage replyTo && FindMessage(chat, replyTo.MessageId, userId) != null)
            {
                message.ReplyToId = replyTo.MessageId;
            }
            // Only text and photo contents are accepted here, and every other kind gets an error.
            // TDLib can also send videos, documents, voice notes, stickers and more.
            switch (send.InputMessageContent)
            {
                case InputMessageContent.InputMessageText text:
                    message.Kind = "text";
                    SetText(message, text.Text);
                    break;
                case InputMessageContent.InputMessagePhoto photo:
                    message.Kind = "photo";
                    message.Text = "";
                    UploadPhoto(device, message, photo);
                    break;
                default:
                    throw Error(400, "Unsupported message content");
            }
            _state.Save();
            var pending = ComposeMessage(device, message);
            Push(device, new Update.UpdateNewMessage { Message = pending });
            _ = DeliverSentMessageAsync(device, message);
            return pending;
        }

        private static void SetText(StoredMessage message, FormattedText text)
        {
            message.Text = text?.Text ?? "";
            message.Entities = (text?.Entities ?? new TextEntity[0])
                .Where(e => e.Type is TextEntityType.TextEntityTypeMentionName)
                .Select(e => new StoredEntity { Offset = e.Offset, Length = e.Length, UserId = ((TextEntityType.TextEntityTypeMentionName)e.Type).UserId })
                .ToList();
        }

        private async Task DeliverSentMessageAsync(Device sender, StoredMessage message)
        {
            // The server's acknowledgement, a round trip later.
            await Task.Delay(200);
            lock (_lock)
            {
                var temporaryId = message.Id;
                message.Id = _state.NextMessageId++;
                _state.Messages.Add(message);
                _state.Save();
                if (IsReady(sender) && sender.UserId == message.SenderId)
                {
                    Push(sender, new Update.UpdateMessageSendSucceeded { Message = ComposeMessage(sender, message), OldMessageId = temporaryId });
                }
                var sent = message.Copy();
                Deliver(new HeldChange
                {
                    ActorId = message.SenderId,
                    ChatId = message.ChatId,
                    MessageIds = new[] { message.Id },
                    Before = new StoredMessage[0],
                    Compose = d => new Update.UpdateNewMessage { Message = ComposeMessage(d, sent) }
                }, sender);
            }
        }

        private Message EditMessageText(Device device, EditMessageText edit)
        {
            var chat = ResolveChat(device.UserId, edit.ChatId);
            var message = FindMessage(chat, edit.MessageId, device.UserId) ?? throw Error(400, "Message not found");
            if (message.SenderId != device.UserId || message.Kind != "text")
            {
                throw Error(400, "Message can't be edited");
            }
            if (!(edit.InputMessageContent is InputMessageContent.InputMessageText text))
            {
                throw Error(400, "Invalid message content");
            }
            var before = message.Copy();
            SetText(message, text.Text);
            message.EditDate = Now();
            _state.Save();
            var edited = message.Copy();
            Deliver(new HeldChange
            {
                ActorId = device.UserId,
                ChatId = chat.Id,
                MessageIds = new[] { message.Id },
                Before = new[] { before },
                Compose = d => message.HiddenFor.Contains(d.UserId) ? null : new Update.UpdateMessageContent
                {
                    ChatId = ViewerChatId(chat, d.UserId),
                    MessageId = message.Id,
                    NewContent = ComposeContent(d, edited)
                }
            });
            return ComposeMessage(device, message);
        }

        // With Revoke the messages go for every member, otherwise only for the caller.
        private Ok DeleteMessages(Device device, DeleteMessages delete)
        {
            var userId = device.UserId;
            var chat = ResolveChat(userId, delete.ChatId);
            var messages = (delete.MessageIds ?? new long[0]).Select(id => FindMessage(chat, id, userId)).Where(m => m != null).ToList();
            foreach (var message in messages)
            {
                if (delete.Revoke)
                {
                    // By id: what the caller sees may be a copy held back from it.
                    _state.Messages.RemoveAll(m => m.Id == message.Id);
                }
                else
                {
                    message.HiddenFor.Add(userId);
                }
            }
            _state.Save();
            // The caller saw them all; the other members, only with Revoke and those they hadn't hidden.
            var removed = delete.Revoke ? messages.ToArray() : new StoredMessage[0];
            Deliver(new HeldChange
            {
                ActorId = userId,
                ChatId = chat.Id,
                MessageIds = removed.Select(m => m.Id).ToArray(),
                Before = removed,
                Compose = d =>
                {
                    var seen = (d.UserId == userId ? messages : removed.Where(m => !m.HiddenFor.Contains(d.UserId))).Select(m => m.Id).ToArray();
                    return seen.Length == 0 ? null : new Update.UpdateDeleteMessages
                    {
                        ChatId = ViewerChatId(chat, d.UserId),
                        MessageIds = seen,
                        IsPermanent = true
                    };
                }
            });
            return new Ok();
        }
    }
}
