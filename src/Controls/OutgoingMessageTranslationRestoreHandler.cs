/*
 * Restores the translated text of an outgoing plain-text message from a per-account translation
 * database. RestoreAsync filters the message and looks up the latest self-translation record by
 * chat and message id. It then passes the record's source and translated text to the message list
 * controller. Database instances are created lazily per account id and kept for the handler's
 * lifetime. Any exception during lookup or update is swallowed, so a failed restore leaves the
 * displayed message unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using TelegramClient.Models;
using TelegramClient.Telegram;
using TelegramClient.Translation;

namespace TelegramClient.Controls
{
    /// <summary>
    /// 发送者侧译文恢复处理器：
    /// 消息 UpdateMessageContent 更新后，查询本地发送者译文数据库，
    /// 若该消息存在发送者译文快照，则调用 MessageListController 只更新译文文本。
    /// 不写数据库，不请求翻译 API，不改变 readable/content 语义。
    /// </summary>
    public sealed class OutgoingMessageTranslationRestoreHandler
    {
        private readonly TelegramAccountManager _accountManager;
        private readonly MessageListController _messageListController;

        /// <summary>按账号缓存翻译数据库实例。</summary>
        private readonly ConcurrentDictionary<string, TranslationDatabase>
            _databases = new ConcurrentDictionary<string, TranslationDatabase>();

        public OutgoingMessageTranslationRestoreHandler(
            TelegramAccountManager accountManager,
            MessageListController messageListController)
        {
            _accountManager = accountManager
                ?? throw new ArgumentNullException(nameof(accountManager));

            _messageListController = messageListController
                ?? throw new ArgumentNullException(nameof(messageListController));
        }

        /// <summary>
        /// 尝试恢复发送者发送前译文。
        /// 仅对本人已发送消息处理。
        /// 发送端译文数据库没有记录时不做任何修改。
        /// </summary>
        public async Task RestoreAsync(
            TelegramAccountSession session,
            MessageInfo message)
        {
            if (session == null || message == null)
                return;

            // 本处理器只处理发送者自己已发送的消息。
            if (!message.IsOutgoing)
                return;

            // 目前先只恢复纯文本消息的译文；
            // 图片 / 视频 / 语音 / 文件类消息不涉及。
            if (!message.IsText)
                return;

            // Messages with a zero chat or message id are skipped without touching the database.
            if (message.ChatId == 0 || message.MessageId == 0)
                return;

            try
            {
                var database = GetDatabase(session);

                var record = await database.GetLatestSelfTranslationAsync(
                    message.ChatId,
                    message.MessageId);

                // 没有记录 -> 对方发来的消息 / 尚未缓存发送端译文
                if (record == null)
                    return;

                // 已删除的记录不用于恢复。
                if (record.IsDeleted)
                    return;

                // Both texts must be non-blank; a record missing either one leaves the displayed
                // message as it is.
                if (string.IsNullOrWhiteSpace(record.SourceText))
                    return;

                if (string.IsNullOrWhiteSpace(record.TranslatedText))
                    return;

                // Checked after the await because the current session may have switched while the
                // lookup ran; the update happens only if the passed session is still the current
                // one, compared by reference.
                if (!ReferenceEquals(_accountManager.CurrentSession, session))
                    return;

                _messageListController.UpdateOutgoingTranslatedMessage(
                    chatId: message.ChatId,
                    messageId: message.MessageId,
                    originalText: record.SourceText,
                    translatedText: record.TranslatedText);
            }
            catch (Exception)
            {
                // 译文数据库保存 / 恢复失败属于辅助功能失败：
                // 绝不影响消息发送、本地消息更新或正常收发。
            }
        }

        /// <summary>
        /// GetOrAdd keys on AccountId, so repeated calls for one account reuse a single database;
        /// if first calls race, the factory may run more than once, but only one instance is
        /// stored.
        /// </summary>
        private TranslationDatabase GetDatabase(TelegramAccountSession session)
        {
            return _databases.GetOrAdd(
                session.AccountId,
                _ => new TranslationDatabase(session));
        }
    }
}
