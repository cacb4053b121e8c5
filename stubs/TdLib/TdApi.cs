// Stand-in for the TDLib .NET binding's TdApi types (tdsharp shape): only the functions, objects and
// properties the program uses. The service behind them is TelegramService.cs.
#nullable disable

namespace TdLib
{
    public static partial class TdApi
    {
        public abstract class Object
        {
        }

        public abstract class Function<TResult> : Object where TResult : Object
        {
        }

        public class Ok : Object
        {
        }

        public class Error : Object
        {
            public int Code { get; set; }
            public string Message { get; set; }
        }

        // Functions

        public class SetTdlibParameters : Function<Ok>
        {
            public bool UseTestDc { get; set; }
            public string DatabaseDirectory { get; set; }
            public string FilesDirectory { get; set; }
            public byte[] DatabaseEncryptionKey { get; set; }
            public bool UseFileDatabase { get; set; }
            public bool UseChatInfoDatabase { get; set; }
            public bool UseMessageDatabase { get; set; }
            public bool UseSecretChats { get; set; }
            public int ApiId { get; set; }
            public string ApiHash { get; set; }
            public string SystemLanguageCode { get; set; }
            public string DeviceModel { get; set; }
            public string SystemVersion { get; set; }
            public string ApplicationVersion { get; set; }
        }

        public class RequestQrCodeAuthentication : Function<Ok>
        {
            public long[] OtherUserIds { get; set; }
        }

        public class SetAuthenticationPhoneNumber : Function<Ok>
        {
            public string PhoneNumber { get; set; }
        }

        public class CheckAuthenticationCode : Function<Ok>
        {
            public string Code { get; set; }
        }

        public class CheckAuthenticationPassword : Function<Ok>
        {
            public string Password { get; set; }
        }

        public class GetMe : Function<User>
        {
        }

        public class LogOut : Function<Ok>
        {
        }

        /// <summary>
        /// TDLib's getChats also takes a chat list, where null means the main list; this stub has
        /// no such field and takes only the limit.
        /// </summary>
        public class GetChats : Function<Chats>
        {
            public int Limit { get; set; }
        }

        public class GetChat : Function<Chat>
        {
            public long ChatId { get; set; }
        }

        public class ViewMessages : Function<Ok>
        {
            public long ChatId { get; set; }
            public long[] MessageIds { get; set; }
            public bool ForceRead { get; set; }
        }

        public class DownloadFile : Function<File>
        {
            public int FileId { get; set; }
            public int Priority { get; set; }
            public long Offset { get; set; }
            public long Limit { get; set; }
            public bool Synchronous { get; set; }
        }

        public class GetMessage : Function<Message>
        {
            public long ChatId { get; set; }
            public long MessageId { get; set; }
        }

        public class SearchChatMembers : Function<ChatMembers>
        {
            public long ChatId { get; set; }
            public string Query { get; set; }
            public int Limit { get; set; }
            public ChatMembersFilter Filter { get; set; }
        }

        public class GetUser : Function<User>
        {
            public long UserId { get; set; }
        }

        public class GetChatHistory : Function<Messages>
        {
            public long ChatId { get; set; }
            public long FromMessageId { get; set; }
            public int Offset { get; set; }
            public int Limit { get; set; }
            public bool OnlyLocal { get; set; }
        }

        /// <summary>
        /// TDLib's sendMessage also takes a message thread id, send options and reply markup; this
        /// stub keeps only the chat, the reply target and the content.
        /// </summary>
        public class SendMessage : Function<Message>
        {
            public long ChatId { get; set; }
            public InputMessageReplyTo ReplyTo { get; set; }
            public InputMessageContent InputMessageContent { get; set; }
        }

        public class EditMessageText : Function<Message>
        {
            public long ChatId { get; set; }
            public long MessageId { get; set; }
            public InputMessageContent InputMessageContent { get; set; }
        }

        public class DeleteMessages : Function<Ok>
        {
            public long ChatId { get; set; }
            public long[] MessageIds { get; set; }
            public bool Revoke { get; set; }
        }

        // Objects

        public class User : Object
        {
            /// <summary>
            /// TDLib's user carries many more fields, such as phone number, status and user type;
            /// this stub keeps only these.
            /// </summary>
            public long Id { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public Usernames Usernames { get; set; }
            public ProfilePhoto ProfilePhoto { get; set; }
        }

        public class Usernames : Object
        {
            public string[] ActiveUsernames { get; set; }
        }

        /// <summary>
        /// TDLib's profile photo also has a Big file and an id; this stub gives only the small
        /// file.
        /// </summary>
        public class ProfilePhoto : Object
        {
            public File Small { get; set; }
        }

        /// <summary>
        /// TDLib's chats object also has a total count, which this stub leaves out.
        /// </summary>
        public class Chats : Object
        {
            public long[] ChatIds { get; set; }
        }

        public class Chat : Object
        {
            public long Id { get; set; }
            public ChatType Type { get; set; }
            public string Title { get; set; }
            public ChatPhotoInfo Photo { get; set; }
            public Message LastMessage { get; set; }
            public int UnreadCount { get; set; }
        }

        public class ChatPhotoInfo : Object
        {
            public File Small { get; set; }
        }

        public abstract class ChatType : Object
        {
            public class ChatTypePrivate : ChatType
            {
            }

            public class ChatTypeBasicGroup : ChatType
            {
            }

            public class ChatTypeSupergroup : ChatType
            {
                public bool IsChannel { get; set; }
            }
        }

        /// <summary>
        /// TDLib's file also has a Remote part describing the server copy; this stub gives only the
        /// local part.
        /// </summary>
        public class File : Object
        {
            public int Id { get; set; }
            public long Size { get; set; }
            public long ExpectedSize { get; set; }
            public LocalFile Local { get; set; }
        }

        /// <summary>
        /// TDLib's local file also reports whether it can be downloaded or deleted, whether a
        /// download is active, and the downloaded size; this stub keeps only these four.
        /// </summary>
        public class LocalFile : Object
        {
            public string Path { get; set; }
            public bool IsDownloadingCompleted { get; set; }
            public long DownloadOffset { get; set; }
            public long DownloadedPrefixSize { get; set; }
        }

        public class Message : Object
        {
            public long Id { get; set; }
            public MessageSender SenderId { get; set; }
            public long ChatId { get; set; }
            public bool IsOutgoing { get; set; }
            public int Date { get; set; }
            public int EditDate { get; set; }
            public MessageReplyTo ReplyTo { get; set; }
            public MessageContent Content { get; set; }
        }

        public abstract class MessageSender : Object
        {
            public class MessageSenderUser : MessageSender
            {
                public long UserId { get; set; }
            }

            public class MessageSenderChat : MessageSender
            {
                public long ChatId { get; set; }
            }
        }

        public abstract class MessageReplyTo : Object
        {
            public class MessageReplyToMessage : MessageReplyTo
            {
                public long ChatId { get; set; }
                public long MessageId { get; set; }
            }
        }

        public abstract class InputMessageReplyTo : Object
        {
            public class InputMessageReplyToMessage : InputMessageReplyTo
            {
                public long MessageId { get; set; }
            }
        }

        /// <summary>
        /// TDLib's messages object also has a total count, which this stub leaves out.
        /// </summary>
        public class Messages : Object
        {
            public Message[] Messages_ { get; set; }
        }

        public class FormattedText : Object
        {
            public string Text { get; set; }
            public TextEntity[] Entities { get; set; }
        }

        public class TextEntity : Object
        {
            public int Offset { get; set; }
            public int Length { get; set; }
            public TextEntityType Type { get; set; }
        }

        /// <summary>
        /// TDLib defines many entity types, such as bold, italic, URL and plain mention; this stub
        /// has only the mention by user id.
        /// </summary>
        public abstract class TextEntityType : Object
        {
            public class TextEntityTypeMentionName : TextEntityType
            {
                public long UserId { get; set; }
            }
        }

        /// <summary>
        /// TDLib has many kinds of input content; this stub offers only text and photo.
        /// </summary>
        public abstract class InputMessageContent : Object
        {
            public class InputMessageText : InputMessageContent
            {
                public FormattedText Text { get; set; }
            }

            /// <summary>
            /// TDLib's input photo also takes a caption, thumbnail, width and height; this stub
            /// takes only the file.
            /// </summary>
            public class InputMessagePhoto : InputMessageContent
            {
                public InputFile Photo { get; set; }
            }
        }

        public abstract class InputFile : Object
        {
            public class InputFileLocal : InputFile
            {
                public string Path { get; set; }
            }
        }

        public abstract class MessageContent : Object
        {
            public class MessageText : MessageContent
            {
                public FormattedText Text { get; set; }
            }

            public class MessagePhoto : MessageContent
            {
                public Photo Photo { get; set; }
                public FormattedText Caption { get; set; }
            }

            public class MessageVideo : MessageContent
            {
                public Video Video { get; set; }
                public FormattedText Caption { get; set; }
            }

            public class MessageVoiceNote : MessageContent
            {
                public VoiceNote VoiceNote { get; set; }
                public FormattedText Caption { get; set; }
            }

            public class MessageDocument : MessageContent
            {
                public Document Document { get; set; }
                public FormattedText Caption { get; set; }
            }

            public class MessageSticker : MessageContent
            {
                public Sticker Sticker { get; set; }
            }

            public class MessageAnimatedEmoji : MessageContent
            {
                public AnimatedEmoji AnimatedEmoji { get; set; }
                public string Emoji { get; set; }
            }
        }

        public class Photo : Object
        {
            public PhotoSize[] Sizes { get; set; }
        }

        /// <summary>
        /// TDLib's photo size also has a Type letter naming the size; this stub has no such field.
        /// </summary>
        public class PhotoSize : Object
        {
            public File Photo { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class Video : Object
        {
            public int Duration { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public string FileName { get; set; }
            public string MimeType { get; set; }
            public File Video_ { get; set; }
        }

        public class VoiceNote : Object
        {
            public int Duration { get; set; }
            public string MimeType { get; set; }
            public File Voice { get; set; }
        }

        public class Document : Object
        {
            public string FileName { get; set; }
            public string MimeType { get; set; }
            public File Document_ { get; set; }
        }

        public class Sticker : Object
        {
            public int Width { get; set; }
            public int Height { get; set; }
            public string Emoji { get; set; }
            public File Sticker_ { get; set; }
        }

        public class AnimatedEmoji : Object
        {
            public Sticker Sticker { get; set; }
            public int StickerWidth { get; set; }
            public int StickerHeight { get; set; }
        }

        public class ChatMembers : Object
        {
            public ChatMember[] Members { get; set; }
        }

        /// <summary>
        /// TDLib's chat member also carries a status such as creator, administrator or member, plus
        /// inviter and join date; this stub has only the member id.
        /// </summary>
        public class ChatMember : Object
        {
            public MessageSender MemberId { get; set; }
        }

        public abstract class ChatMembersFilter : Object
        {
            public class ChatMembersFilterMembers : ChatMembersFilter
            {
            }
        }

        /// <summary>
        /// TDLib also has states for waiting on a code, an email address or registration, and for
        /// logging out; this stub defines none of them.
        /// </summary>
        public abstract class AuthorizationState : Object
        {
            public class AuthorizationStateWaitTdlibParameters : AuthorizationState
            {
            }

            public class AuthorizationStateWaitPhoneNumber : AuthorizationState
            {
            }

            public class AuthorizationStateWaitOtherDeviceConfirmation : AuthorizationState
            {
                public string Link { get; set; }
            }

            /// <summary>
            /// TDLib's password state carries a password hint and recovery email details; here it
            /// is empty.
            /// </summary>
            public class AuthorizationStateWaitPassword : AuthorizationState
            {
            }

            public class AuthorizationStateReady : AuthorizationState
            {
            }

            public class AuthorizationStateClosing : AuthorizationState
            {
            }

            public class AuthorizationStateClosed : AuthorizationState
            {
            }
        }

        public abstract class ConnectionState : Object
        {
            public class ConnectionStateWaitingForNetwork : ConnectionState
            {
            }

            public class ConnectionStateConnectingToProxy : ConnectionState
            {
            }

            public class ConnectionStateConnecting : ConnectionState
            {
            }

            public class ConnectionStateUpdating : ConnectionState
            {
            }

            public class ConnectionStateReady : ConnectionState
            {
            }
        }

        /// <summary>
        /// TDLib sends many more update kinds, such as chat position and read changes; this stub
        /// defines only these.
        /// </summary>
        public abstract class Update : Object
        {
            public class UpdateAuthorizationState : Update
            {
                public AuthorizationState AuthorizationState { get; set; }
            }

            public class UpdateConnectionState : Update
            {
                public ConnectionState State { get; set; }
            }

            public class UpdateNewMessage : Update
            {
                public Message Message { get; set; }
            }

            public class UpdateMessageSendSucceeded : Update
            {
                public Message Message { get; set; }
                public long OldMessageId { get; set; }
            }

            public class UpdateMessageContent : Update
            {
                public long ChatId { get; set; }
                public long MessageId { get; set; }
                public MessageContent NewContent { get; set; }
            }

            public class UpdateDeleteMessages : Update
            {
                public long ChatId { get; set; }
                public long[] MessageIds { get; set; }
                public bool IsPermanent { get; set; }
            }

            public class UpdateFile : Update
            {
                public File File { get; set; }
            }
        }
    }
}
