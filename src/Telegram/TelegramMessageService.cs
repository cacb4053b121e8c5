using TdLib;
using TelegramClient.Models;

namespace TelegramClient.Telegram
{
    /// <summary>
    /// Reads, converts, sends, edits and deletes the messages of one account's chats. It keeps no
    /// state of its own beyond the session, so callers make a new one whenever they need it.
    /// </summary>
    public sealed class TelegramMessageService
    {
        private readonly TelegramAccountSession _session;

        public TelegramMessageService(TelegramAccountSession session)
        {
            _session = session;
        }

        /// <summary>
        /// The newest messages of the chat, oldest first.
        /// </summary>
        public Task<List<MessageInfo>> GetChatHistoryAsync(
            long chatId,
            int limit)
        {
            return GetHistoryAsync(chatId, 0, limit);
        }

        /// <summary>
        /// Messages older than fromMessageId, oldest first.
        /// </summary>
        public Task<List<MessageInfo>> GetChatHistoryBeforeAsync(
            long chatId,
            long fromMessageId,
            int limit)
        {
            return GetHistoryAsync(chatId, fromMessageId, limit);
        }

        /// <summary>
        /// TDLib may answer a page with fewer messages than asked, often just one on a chat's first
        /// read, so pages are asked until the limit is filled or an empty page ends the history.
        /// The caller takes a short result as the end of history.
        /// </summary>
        private async Task<List<MessageInfo>> GetHistoryAsync(
            long chatId,
            long fromMessageId,
            int limit)
        {
            var messages = new List<TdApi.Message>();

            while (messages.Count < limit)
            {
                var page = await _session.ExecuteAsync(
                    new TdApi.GetChatHistory
                    {
                        ChatId = chatId,
                        FromMessageId = fromMessageId,
                        Offset = 0,
                        Limit = limit - messages.Count,
                        OnlyLocal = false
                    });

                var pageMessages = page.Messages_ ?? [];

                if (pageMessages.Length == 0)
                    break;

                messages.AddRange(pageMessages);

                // Pages come newest first, so the last one is where the next page starts.
                fromMessageId = pageMessages[pageMessages.Length - 1].Id;
            }

            var result = new List<MessageInfo>();

            for (int i = messages.Count - 1; i >= 0; i--)
            {
                result.Add(await ConvertMessageAsync(messages[i]));
            }

            return result;
        }

        /// <summary>
        /// Photos, stickers and animated emoji are downloaded here, so their bubble has a file to
        /// show. Voice notes, videos and documents are left to their click.
        /// </summary>
        public async Task<MessageInfo> ConvertMessageAsync(TdApi.Message message)
        {
            var info = new MessageInfo
            {
                MessageId = message.Id,
                ChatId = message.ChatId,
                DateTime = DateTimeOffset.FromUnixTimeSeconds(message.Date).LocalDateTime,
                IsOutgoing = message.IsOutgoing,
                IsEdited = message.EditDate > 0,
                SourceMessage = message,
                SenderUserId = message.SenderId is TdApi.MessageSender.MessageSenderUser senderUser
                    ? senderUser.UserId
                    : 0,
                SenderDisplayName = await GetSenderNameAsync(message.SenderId)
            };

            switch (message.Content)
            {
                case TdApi.MessageContent.MessageText text:
                    info.IsText = true;
                    info.Text = text.Text?.Text ?? "";
                    break;

                case TdApi.MessageContent.MessagePhoto photo:
                    info.IsPhoto = true;
                    info.Text = photo.Caption?.Text ?? "";

                    var size = photo.Photo?.Sizes?.OrderByDescending(x => x.Width).FirstOrDefault();

                    if (size != null)
                    {
                        info.MediaWidth = size.Width;
                        info.MediaHeight = size.Height;
                        info.MediaFileId = size.Photo.Id;
                        info.MediaFileSize = GetFileSize(size.Photo);
                        info.MediaFilePath = await DownloadAsync(size.Photo);
                    }

                    break;

                case TdApi.MessageContent.MessageSticker sticker:
                    info.IsSticker = true;
                    info.Text = sticker.Sticker.Emoji ?? "";
                    info.MediaWidth = sticker.Sticker.Width;
                    info.MediaHeight = sticker.Sticker.Height;
                    info.MediaFileId = sticker.Sticker.Sticker_.Id;
                    info.MediaFilePath = await DownloadAsync(sticker.Sticker.Sticker_);
                    break;

                case TdApi.MessageContent.MessageAnimatedEmoji animatedEmoji:
                    info.IsAnimatedEmoji = true;
                    info.Text = animatedEmoji.Emoji ?? "";

                    // Without a sticker the bubble shows the emoji text instead.
                    var emojiSticker = animatedEmoji.AnimatedEmoji?.Sticker;

                    if (emojiSticker != null)
                    {
                        info.MediaWidth = animatedEmoji.AnimatedEmoji.StickerWidth;
                        info.MediaHeight = animatedEmoji.AnimatedEmoji.StickerHeight;
                        info.MediaFileId = emojiSticker.Sticker_.Id;
                        info.MediaFilePath = await DownloadAsync(emojiSticker.Sticker_);
                    }

                    break;

                case TdApi.MessageContent.MessageVideo video:
                    info.IsVideo = true;
                    info.Text = video.Caption?.Text ?? "";
                    info.MediaDuration = video.Video.Duration;
                    info.MediaWidth = video.Video.Width;
                    info.MediaHeight = video.Video.Height;
                    info.MediaFileName = video.Video.FileName ?? "";
                    info.MediaMimeType = video.Video.MimeType;
                    info.MediaFileId = video.Video.Video_.Id;
                    info.MediaFileSize = GetFileSize(video.Video.Video_);
                    info.MediaFilePath = GetDownloadedPath(video.Video.Video_);
                    break;

                case TdApi.MessageContent.MessageVoiceNote voiceNote:
                    info.IsVoiceNote = true;
                    info.Text = voiceNote.Caption?.Text ?? "";
                    info.MediaDuration = voiceNote.VoiceNote.Duration;
                    info.MediaMimeType = voiceNote.VoiceNote.MimeType;
                    info.MediaFileId = voiceNote.VoiceNote.Voice.Id;
                    info.MediaFileSize = GetFileSize(voiceNote.VoiceNote.Voice);
                    info.MediaFilePath = GetDownloadedPath(voiceNote.VoiceNote.Voice);
                    break;

                case TdApi.MessageContent.MessageDocument document:
                    info.IsDocument = true;
                    info.Text = document.Caption?.Text ?? "";
                    info.MediaFileName = document.Document.FileName ?? "";
                    info.MediaMimeType = document.Document.MimeType;
                    info.MediaFileId = document.Document.Document_.Id;
                    info.MediaFileSize = GetFileSize(document.Document.Document_);
                    info.MediaFilePath = GetDownloadedPath(document.Document.Document_);
                    break;
            }

            if (message.ReplyTo is TdApi.MessageReplyTo.MessageReplyToMessage replyTo)
            {
                info.IsReply = true;

                // Scrolling to the original only searches this chat, so a reply into another chat
                // keeps its header without an id.
                if (replyTo.ChatId == 0 || replyTo.ChatId == message.ChatId)
                    info.ReplyToMessageId = replyTo.MessageId;

                await FillReplyHeaderAsync(info, replyTo);
            }

            return info;
        }

        /// <summary>
        /// A replied message that was deleted or can't be read leaves the header blank, and the
        /// bubble shows its own placeholder.
        /// </summary>
        private async Task FillReplyHeaderAsync(
            MessageInfo info,
            TdApi.MessageReplyTo.MessageReplyToMessage replyTo)
        {
            try
            {
                var repliedMessage = await _session.ExecuteAsync(
                    new TdApi.GetMessage
                    {
                        ChatId = replyTo.ChatId == 0 ? info.ChatId : replyTo.ChatId,
                        MessageId = replyTo.MessageId
                    });

                info.ReplyToSenderName = await GetSenderNameAsync(repliedMessage.SenderId);
                info.ReplyToText = GetPreviewText(repliedMessage.Content);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A user's "First Last", or a chat's title for messages sent on behalf of a chat; null when
        /// the sender can't be read.
        /// </summary>
        private async Task<string?> GetSenderNameAsync(TdApi.MessageSender sender)
        {
            try
            {
                if (sender is TdApi.MessageSender.MessageSenderUser user)
                {
                    var senderUser = await _session.ExecuteAsync(
                        new TdApi.GetUser
                        {
                            UserId = user.UserId
                        });

                    return ((senderUser.FirstName ?? "") + " " + (senderUser.LastName ?? "")).Trim();
                }

                if (sender is TdApi.MessageSender.MessageSenderChat chat)
                {
                    var senderChat = await _session.ExecuteAsync(
                        new TdApi.GetChat
                        {
                            ChatId = chat.ChatId
                        });

                    return senderChat.Title;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// The text a reply header shows for the replied message: its text or caption, the emoji,
        /// or a placeholder naming its kind.
        /// </summary>
        private static string GetPreviewText(TdApi.MessageContent content)
        {
            static string CaptionOr(TdApi.FormattedText caption, string placeholder)
                => string.IsNullOrWhiteSpace(caption?.Text) ? placeholder : caption.Text;

            return content switch
            {
                TdApi.MessageContent.MessageText text => text.Text?.Text ?? "",
                TdApi.MessageContent.MessagePhoto photo => CaptionOr(photo.Caption, "[图片]"),
                TdApi.MessageContent.MessageVideo video => CaptionOr(video.Caption, "[视频]"),
                TdApi.MessageContent.MessageVoiceNote voiceNote => CaptionOr(voiceNote.Caption, "[语音]"),
                TdApi.MessageContent.MessageDocument document => CaptionOr(document.Caption, "[文件]"),
                TdApi.MessageContent.MessageSticker sticker => "[贴纸] " + sticker.Sticker.Emoji,
                TdApi.MessageContent.MessageAnimatedEmoji animatedEmoji => animatedEmoji.Emoji,
                _ => "[消息]"
            };
        }

        private static long GetFileSize(TdApi.File file)
        {
            return file.Size > 0 ? file.Size : file.ExpectedSize;
        }

        /// <summary>
        /// The local path of a file that is already complete on disk, or null.
        /// </summary>
        private static string? GetDownloadedPath(TdApi.File file)
        {
            var localPath = file.Local?.Path;

            if (file.Local?.IsDownloadingCompleted != true
                || string.IsNullOrWhiteSpace(localPath)
                || !System.IO.File.Exists(localPath))
            {
                return null;
            }

            return localPath;
        }

        /// <summary>
        /// Downloads the whole file and waits for it; a failed download gives null, so one bad
        /// file does not fail the whole page.
        /// </summary>
        private async Task<string?> DownloadAsync(TdApi.File file)
        {
            try
            {
                var downloadedFile = await _session.ExecuteAsync(
                    new TdApi.DownloadFile
                    {
                        FileId = file.Id,
                        Priority = 32,
                        Offset = 0,
                        Limit = 0,
                        Synchronous = true
                    });

                return GetDownloadedPath(downloadedFile);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each mention becomes a mention-name entity over its text, so it links to that user even
        /// without a username. TDLib answers with the temporary message; its final id arrives later
        /// as UpdateMessageSendSucceeded.
        /// </summary>
        public async Task<TdApi.Message> SendTextMessageAsync(
            long chatId,
            string text,
            IReadOnlyList<MentionInfo> mentions,
            long replyMessageId)
        {
            var entities = mentions
                .Select(mention => new TdApi.TextEntity
                {
                    Offset = mention.Offset,
                    Length = mention.Length,
                    Type = new TdApi.TextEntityType.TextEntityTypeMentionName
                    {
                        UserId = mention.UserId
                    }
                })
                .ToArray();

            return await _session.ExecuteAsync(
                new TdApi.SendMessage
                {
                    ChatId = chatId,
                    ReplyTo = replyMessageId != 0
                        ? new TdApi.InputMessageReplyTo.InputMessageReplyToMessage
                        {
                            MessageId = replyMessageId
                        }
                        : null,
                    InputMessageContent = new TdApi.InputMessageContent.InputMessageText
                    {
                        Text = new TdApi.FormattedText
                        {
                            Text = text,
                            Entities = entities
                        }
                    }
                });
        }

        public async Task<TdApi.Message> SendPhotoAsync(
            long chatId,
            string filePath)
        {
            return await _session.ExecuteAsync(
                new TdApi.SendMessage
                {
                    ChatId = chatId,
                    InputMessageContent = new TdApi.InputMessageContent.InputMessagePhoto
                    {
                        Photo = new TdApi.InputFile.InputFileLocal
                        {
                            Path = filePath
                        }
                    }
                });
        }

        /// <summary>
        /// Only the text is replaced; entities of the original message are not carried over.
        /// </summary>
        public async Task<TdApi.Message> EditTextMessageAsync(
            long chatId,
            long messageId,
            string text)
        {
            return await _session.ExecuteAsync(
                new TdApi.EditMessageText
                {
                    ChatId = chatId,
                    MessageId = messageId,
                    InputMessageContent = new TdApi.InputMessageContent.InputMessageText
                    {
                        Text = new TdApi.FormattedText
                        {
                            Text = text
                        }
                    }
                });
        }

        /// <summary>
        /// With revoke the message is deleted for everyone in the chat, not only this account.
        /// </summary>
        public async Task DeleteMessageAsync(
            long chatId,
            long messageId,
            bool revoke)
        {
            await _session.ExecuteAsync(
                new TdApi.DeleteMessages
                {
                    ChatId = chatId,
                    MessageIds = [messageId],
                    Revoke = revoke
                });
        }
    }
}
