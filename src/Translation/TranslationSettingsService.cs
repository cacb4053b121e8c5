using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Translation
{
    /// <summary>
    /// Per-chat translation settings, kept per account in translation-settings.json in the account
    /// folder and read from there on every call. Called from the UI thread and from TDLib update
    /// threads, so every access takes the lock.
    /// </summary>
    public sealed class TranslationSettingsService
    {
        private const string FileName = "translation-settings.json";

        private readonly object _lock = new();

        /// <summary>
        /// Answers the stored settings, or the defaults (both directions off) for a chat never saved.
        /// </summary>
        public ChatLanguageInfo GetChatSettings(TelegramAccountSession session, long chatId)
        {
            lock (_lock)
            {
                var chats = Load(session);
                return chats.TryGetValue(chatId, out var settings)
                    ? settings
                    : new ChatLanguageInfo { ChatId = chatId };
            }
        }

        public void SaveChatSettings(TelegramAccountSession session, ChatLanguageInfo settings)
        {
            lock (_lock)
            {
                var chats = Load(session);
                chats[settings.ChatId] = settings;
                Save(session, chats);
            }
        }

        /// <summary>
        /// Turns both directions off in every chat of the account; the chosen languages are kept.
        /// </summary>
        public void DisableAll(TelegramAccountSession session)
        {
            lock (_lock)
            {
                var chats = Load(session);
                foreach (var settings in chats.Values)
                {
                    settings.ReceiveTranslationEnabled = false;
                    settings.SendTranslationEnabled = false;
                }

                Save(session, chats);
            }
        }

        private static Dictionary<long, ChatLanguageInfo> Load(TelegramAccountSession session)
        {
            string path = GetFilePath(session);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<long, ChatLanguageInfo>>(File.ReadAllText(path)) ?? new()
                : new();
        }

        private static void Save(TelegramAccountSession session, Dictionary<long, ChatLanguageInfo> chats)
        {
            string path = GetFilePath(session);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(chats, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// The account folder (data/accounts/&lt;AccountId&gt;) is the parent of the session's database folder.
        /// </summary>
        private static string GetFilePath(TelegramAccountSession session)
        {
            return Path.Combine(Path.GetDirectoryName(session.DatabaseDirectory)!, FileName);
        }
    }
}
