// Stand-in for the Telegram servers' storage (part of the TdLib stand-in): the users, chats, messages and
// files of the stand-in service. Built once from TdLibStandIn/seed.json beside the program and then kept
// whole in state.json under TDLIB_STANDIN_STATE, so sent, edited and deleted messages, read marks and the
// message id counter survive restarts.
#nullable disable

using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TdLib
{
    internal class ServiceState
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            WriteIndented = true
        };

        private string _path;

        /// <summary>
        /// Message ids here run 1, 2, 3 and so on across all chats, while real TDLib message ids
        /// are server message ids shifted left by 20 bits, so ids from this stub are far smaller
        /// and closer together.
        /// </summary>
        public long NextMessageId { get; set; } = 1;
        /// <summary>
        /// File ids are numbered once in this stored state, whereas in TDLib a file id is local to
        /// one client instance.
        /// </summary>
        public int NextFileId { get; set; } = 1;
        public List<StoredUser> Users { get; set; } = new List<StoredUser>();
        public List<StoredChat> Chats { get; set; } = new List<StoredChat>();
        // Always in ascending id order: seeded messages are numbered by date and sent ones get the next id.
        public List<StoredMessage> Messages { get; set; } = new List<StoredMessage>();
        public List<StoredFile> Files { get; set; } = new List<StoredFile>();

        public static ServiceState Load(string stateDirectory, string dataDirectory)
        {
            var path = Path.Combine(stateDirectory, "state.json");
            ServiceState state;
            if (File.Exists(path))
            {
                state = JsonSerializer.Deserialize<ServiceState>(File.ReadAllText(path), JsonOptions);
            }
            else
            {
                var seed = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(Path.Combine(dataDirectory, "seed.json")), JsonOptions);
                state = FromSeed(seed, dataDirectory);
            }
            state._path = path;
            state.Save();
            return state;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonSerializer.Serialize(this, JsonOptions));
        }

        private static ServiceState FromSeed(SeedData seed, string dataDirectory)
        {
            var state = new ServiceState();
            var filesByName = new Dictionary<string, StoredFile>();
            StoredFile AddFile(string name, string folder)
            {
                if (!filesByName.TryGetValue(name, out var file))
                {
                    file = new StoredFile
                    {
                        Id = state.NextFileId++,
                        Name = name,
                        Folder = folder,
                        Size = new FileInfo(Path.Combine(dataDirectory, name)).Length
                    };
                    filesByName.Add(name, file);
                    state.Files.Add(file);
                }
                return file;
            }

            foreach (var user in seed.Users)
            {
                state.Users.Add(new StoredUser
                {
                    Id = user.Id,
                    FirstName = user.FirstName,
                    LastName = user.LastName,
                    Username = user.Username,
                    Avatar = user.Avatar == null ? 0 : AddFile(user.Avatar, "profile_photos").Id,
                    Password = user.Password,
                    CanSignIn = user.CanSignIn
                });
            }

            // Seeded dates are relative to the first start; ids follow the dates across all chats.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var seeded = new List<(StoredChat Chat, SeedMessage Seed, StoredMessage Message)>();
            long privateChatKey = 1;
            foreach (var seedChat in seed.Chats)
            {
                var chat = new StoredChat
                {
                    Id = seedChat.Type == "private" ? privateChatKey++ : seedChat.Id,
                    Type = seedChat.Type,
                    Title = seedChat.Title,
                    Photo = seedChat.Photo == null ? 0 : AddFile(seedChat.Photo, "profile_photos").Id,
                    Members = seedChat.Members,
                    Admins = seedChat.Admins ?? new List<long>()
                };
                state.Chats.Add(chat);
                foreach (var seedMessage in seedChat.Messages)
                {
                    var message = new StoredMessage
                    {
                        ChatId = chat.Id,
                        SenderId = seedMessage.From,
                        Date = (int)(now - seedMessage.MinutesAgo * 60),
                        Text = seedMessage.Text,
                        Entities = seedMessage.Entities,
                        Duration = seedMessage.Duration,
                        Width = seedMessage.Width,
                        Height = seedMessage.Height,
                        Emoji = seedMessage.Emoji
                    };
                    SetSeedContent(message, seedMessage, AddFile, dataDirectory);
                    seeded.Add((chat, seedMessage, message));
                }
            }

            foreach (var item in seeded.OrderBy(x => x.Message.Date))
            {
                item.Message.Id = state.NextMessageId++;
                state.Messages.Add(item.Message);
            }

            for (var c = 0; c < seed.Chats.Count; c++)
            {
                var seedChat = seed.Chats[c];
                var chat = state.Chats[c];
                var messages = seeded.Where(x => x.Chat == chat).ToList();
                for (var i = 0; i < messages.Count; i++)
                {
                    if (messages[i].Seed.ReplyTo is int index)
                    {
                        messages[i].Message.ReplyToId = messages[index].Message.Id;
                    }
                }
                // Each member has read the chat except the newest N incoming messages the seed marks unread.
                foreach (var member in chat.Members)
                {
                    var incoming = messages.Select(x => x.Message).Where(m => m.SenderId != member).OrderByDescending(m => m.Id).ToList();
                    var unread = seedChat.Unread != null && seedChat.Unread.TryGetValue(member, out var count) ? count : 0;
                    chat.ReadUpTo[member] = unread < incoming.Count ? incoming[unread].Id : 0;
                }
            }
            return state;
        }

        private static void SetSeedContent(StoredMessage message, SeedMessage seed, Func<string, string, StoredFile> addFile, string dataDirectory)
        {
            string name;
            if ((name = seed.Photo) != null)
            {
                message.Kind = "photo";
                message.FileId = addFile(name, "photos").Id;
                using (var image = Image.FromFile(Path.Combine(dataDirectory, name)))
                {
                    message.Width = image.Width;
                    message.Height = image.Height;
                }
            }
            else if ((name = seed.Video) != null)
            {
                message.Kind = "video";
                message.FileId = addFile(name, "videos").Id;
            }
            else if ((name = seed.Voice) != null)
            {
                message.Kind = "voice";
                message.FileId = addFile(name, "voice").Id;
            }
            else if ((name = seed.Document) != null)
            {
                message.Kind = "document";
                message.FileId = addFile(name, "documents").Id;
            }
            else if ((name = seed.Sticker ?? seed.AnimatedEmoji) != null)
            {
                message.Kind = seed.Sticker != null ? "sticker" : "animatedEmoji";
                message.FileId = addFile(name, "stickers").Id;
            }
            else
            {
                message.Kind = "text";
            }
            message.MimeType = MimeTypeOf(name);
        }

        public static string MimeTypeOf(string name)
        {
            switch (Path.GetExtension(name ?? "").ToLowerInvariant())
            {
                case ".jpg": return "image/jpeg";
                case ".png": return "image/png";
                case ".mp4": return "video/mp4";
                case ".ogg": return "audio/ogg";
                case ".pdf": return "application/pdf";
                case ".tgs": return "application/x-tgsticker";
                default: return name == null ? null : "application/octet-stream";
            }
        }
    }

    internal class StoredUser
    {
        public long Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Username { get; set; }
        public int Avatar { get; set; }
        public string Password { get; set; }
        public bool CanSignIn { get; set; }
    }

    internal class StoredChat
    {
        // Groups and channels keep their TDLib chat id; a private chat has a key of its own, because each
        // side sees it under the other user's id.
        public long Id { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public int Photo { get; set; }
        public List<long> Members { get; set; } = new List<long>();
        public List<long> Admins { get; set; } = new List<long>();
        // Per member: the newest message id it has read.
        public Dictionary<long, long> ReadUpTo { get; set; } = new Dictionary<long, long>();
    }

    internal class StoredMessage
    {
        public long Id { get; set; }
        public long ChatId { get; set; }
        public long SenderId { get; set; }
        public int Date { get; set; }
        public int EditDate { get; set; }
        public long ReplyToId { get; set; }
        public string Kind { get; set; }
        public string Text { get; set; }
        public List<StoredEntity> Entities { get; set; }
        public int FileId { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Duration { get; set; }
        public string MimeType { get; set; }
        public string Emoji { get; set; }
        // Users who deleted the message only for themselves.
        public List<long> HiddenFor { get; set; } = new List<long>();

        public StoredMessage Copy()
        {
            return (StoredMessage)MemberwiseClone();
        }
    }

    internal class StoredEntity
    {
        public int Offset { get; set; }
        public int Length { get; set; }
        public long UserId { get; set; }
    }

    internal class StoredFile
    {
        public int Id { get; set; }
        public string Name { get; set; }
        // Subfolder of a device's files directory, as TDLib sorts downloads.
        public string Folder { get; set; }
        public long Size { get; set; }
        // Sent by a user: kept in the state folder instead of the seed data folder.
        public bool Uploaded { get; set; }
    }

    internal class SeedData
    {
        public List<SeedUser> Users { get; set; }
        public List<SeedChat> Chats { get; set; }
    }

    internal class SeedUser
    {
        public long Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Username { get; set; }
        public string Avatar { get; set; }
        public string Password { get; set; }
        public bool CanSignIn { get; set; }
    }

    internal class SeedChat
    {
        public long Id { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Photo { get; set; }
        public List<long> Members { get; set; }
        public List<long> Admins { get; set; }
        public Dictionary<long, int> Unread { get; set; }
        public List<SeedMessage> Messages { get; set; }
    }

    internal class SeedMessage
    {
        public long From { get; set; }
        public int MinutesAgo { get; set; }
        // The message text, or the caption of a media message.
        public string Text { get; set; }
        public List<StoredEntity> Entities { get; set; }
        public int? ReplyTo { get; set; }
        public string Photo { get; set; }
        public string Video { get; set; }
        public string Voice { get; set; }
        public string Document { get; set; }
        public string Sticker { get; set; }
        public string AnimatedEmoji { get; set; }
        public string Emoji { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Duration { get; set; }
    }
}
