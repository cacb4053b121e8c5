/*
 * Holds the message list of one open chat and pages older history into the front of it.
 * LoadChatAsync resets the chat id, the list and HasMoreHistory, then fills the list from
 * TelegramMessageService. LoadMoreHistoryAsync treats the first entry as the oldest message, asks
 * for messages before it, and inserts the new ones at index 0. After each await, both methods
 * compare CurrentChatId, so results for a chat that has since been replaced are dropped.
 */
using TelegramClient.Models;

namespace TelegramClient.Telegram
{
    public class TelegramChatService
    {
        /// <summary>
        /// Both load methods share this list. Callers get a read-only view of it, which reflects
        /// later changes.
        /// </summary>
        private readonly List<MessageInfo>
            _currentMessages = [];

        /// <summary>
        /// A second call made while one is still awaiting returns empty instead of asking for the
        /// same page twice. The finally block resets it even when the request throws.
        /// </summary>
        private bool _loadingMore;

        private readonly TelegramAccountSession _session;

        private readonly TelegramMessageService _messageService;

        public long CurrentChatId { get; private set; }

        public IReadOnlyList<MessageInfo> CurrentMessages
            => _currentMessages.AsReadOnly();

        /// <summary>
        /// This is set false when a page comes back empty, holds only known messages, or is shorter
        /// than the limit.
        /// </summary>
        public bool HasMoreHistory { get; private set; } = true;

        public TelegramChatService(
            TelegramAccountSession session)
        {
            _session = session;

            _messageService =
                new TelegramMessageService(session);
        }

        public async Task<IReadOnlyList<MessageInfo>>
            LoadMoreHistoryAsync(int messageLimit = 50)
        {
            if (_loadingMore)
                return Array.Empty<MessageInfo>();

            if (!HasMoreHistory)
                return Array.Empty<MessageInfo>();

            if (CurrentChatId == 0)
                return Array.Empty<MessageInfo>();

            // Paging needs an anchor message, so a chat with no loaded messages cannot page.
            if (_currentMessages.Count == 0)
                return Array.Empty<MessageInfo>();

            _loadingMore = true;

            try
            {
                var chatId = CurrentChatId;

                var oldestMessage =
                    _currentMessages[0];

                var oldestMessageId =
                    oldestMessage.MessageId;

                var olderMessages =
                    await _messageService
                        .GetChatHistoryBeforeAsync(
                            CurrentChatId,
                            oldestMessageId,
                            messageLimit);

                // Another chat was loaded meanwhile; these older messages are not its history.
                if (CurrentChatId != chatId)
                    return Array.Empty<MessageInfo>();

                if (olderMessages.Count == 0)
                {
                    HasMoreHistory = false;

                    return Array.Empty<MessageInfo>();
                }

                // Ids already in the list, and repeats within the page, are skipped. Example: the
                // list holds {100,101} and the page returns {98,99,100}, so 98 and 99 are inserted
                // in the order they arrived.
                var exists = new HashSet<long>(
                    _currentMessages.ConvertAll(x => x.MessageId));

                var insertMessages = new List<MessageInfo>();

                foreach (var message in olderMessages)
                {
                    if (!exists.Add(message.MessageId))
                        continue;

                    insertMessages.Add(message);
                }

                if (insertMessages.Count == 0)
                {
                    HasMoreHistory = false;

                    return Array.Empty<MessageInfo>();
                }

                _currentMessages.InsertRange(
                    0,
                    insertMessages);

                // Example: with limit 50, a page that adds 30 new messages ends paging.
                if (insertMessages.Count < messageLimit)
                    HasMoreHistory = false;

                return insertMessages.AsReadOnly();
            }
            finally
            {
                _loadingMore = false;
            }
        }

        /// <summary>
        /// Replaces the current chat and its messages; a zero chat id leaves the previous state
        /// untouched. The new chat's older history is pageable again, whatever the earlier chat's was.
        /// </summary>
        public async Task<IReadOnlyList<MessageInfo>>
            LoadChatAsync(
                long chatId,
                int messageLimit = 50)
        {
            if (chatId == 0)
                return Array.Empty<MessageInfo>();

            // The id is set before the await, so a later call overwrites it and this call can
            // detect that afterwards. Until the fetch returns, the empty list makes
            // LoadMoreHistoryAsync return nothing.
            CurrentChatId = chatId;
            HasMoreHistory = true;

            _currentMessages.Clear();

            var messages =
                await _messageService
                    .GetChatHistoryAsync(
                        chatId,
                        messageLimit);

            // A later call took over the list while this one waited: only its chat's messages stay.
            if (CurrentChatId != chatId)
                return Array.Empty<MessageInfo>();

            // The list is cleared again so it holds exactly this result.
            _currentMessages.Clear();
            _currentMessages.AddRange(messages);

            return CurrentMessages;
        }

        public void Clear()
        {
            // HasMoreHistory is not reset here. The zero id alone stops paging until LoadChatAsync
            // sets the flag again.
            CurrentChatId = 0;

            _currentMessages.Clear();
        }
    }
}
