using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TelegramClient.Telegram;

namespace TelegramClient.Translation
{
    /// <summary>
    /// Stored message translations of one account, in translations.json in the account folder.
    /// Callers create instances freely, so all instances for the same file share one store, read
    /// once and written on every change.
    /// </summary>
    public sealed class TranslationDatabase
    {
        private const string FileName = "translations.json";

        private static readonly ConcurrentDictionary<string, Store> Stores = new();

        private readonly Store _store;

        public TranslationDatabase(TelegramAccountSession session)
        {
            string path = Path.Combine(Path.GetDirectoryName(session.DatabaseDirectory)!, FileName);
            _store = Stores.GetOrAdd(path, p => new Store(p));
        }

        public Task SaveTranslationAsync(TranslationRecord record)
        {
            lock (_store)
            {
                var records = _store.Records;
                // The message may already have its final id if the send succeeded before this save.
                if (_store.MovedIds.TryGetValue((record.ChatId, record.MessageId), out long newMessageId))
                {
                    record.MessageId = newMessageId;
                }

                records.Add(record);
                _store.Save();
            }

            return Task.CompletedTask;
        }

        public Task<TranslationRecord?> GetLatestSelfTranslationAsync(long chatId, long messageId)
        {
            return Task.FromResult(GetLatest(chatId, messageId, isSelf: true));
        }

        public Task<TranslationRecord?> GetLatestReceivedTranslationAsync(long chatId, long messageId)
        {
            return Task.FromResult(GetLatest(chatId, messageId, isSelf: false));
        }

        /// <summary>
        /// The first deletion seen is kept, so TDLib's later report does not overwrite "self".
        /// </summary>
        public Task MarkMessageDeletedAsync(long chatId, long messageId, string operatorUserId)
        {
            lock (_store)
            {
                var records = _store.Records;
                var marked = records.Where(r => r.ChatId == chatId && r.MessageId == messageId && !r.IsDeleted).ToList();
                foreach (var record in marked)
                {
                    record.IsDeleted = true;
                    record.DeletedBy = operatorUserId;
                }

                if (marked.Count > 0)
                {
                    _store.Save();
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Moves the records of a sent message from its temporary id to the id the server gave it.
        /// </summary>
        public Task UpdateMessageIdAsync(long chatId, long oldMessageId, long newMessageId)
        {
            lock (_store)
            {
                _store.MovedIds[(chatId, oldMessageId)] = newMessageId;
                var records = _store.Records;
                var moved = records.Where(r => r.ChatId == chatId && r.MessageId == oldMessageId).ToList();
                foreach (var record in moved)
                {
                    record.MessageId = newMessageId;
                }

                if (moved.Count > 0)
                {
                    _store.Save();
                }
            }

            return Task.CompletedTask;
        }

        private TranslationRecord? GetLatest(long chatId, long messageId, bool isSelf)
        {
            lock (_store)
            {
                return _store.Records.LastOrDefault(r => r.ChatId == chatId && r.MessageId == messageId && r.IsSelf == isSelf);
            }
        }

        private sealed class Store
        {
            private readonly string _path;
            private List<TranslationRecord>? _records;

            public Store(string path)
            {
                _path = path;
            }

            /// <summary>Temporary id → final id of sent messages, for a save that comes after the id changed.</summary>
            public Dictionary<(long ChatId, long MessageId), long> MovedIds { get; } = new();

            public List<TranslationRecord> Records
            {
                get
                {
                    // The file is the store; the copy in memory goes when the file has gone with
                    // its account folder.
                    if (_records == null || !File.Exists(_path))
                    {
                        _records = File.Exists(_path)
                            ? JsonSerializer.Deserialize<List<TranslationRecord>>(File.ReadAllText(_path)) ?? new()
                            : new();
                    }

                    return _records;
                }
            }

            public void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_records));
            }
        }
    }
}
