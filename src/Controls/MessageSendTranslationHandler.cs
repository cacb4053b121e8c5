using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TelegramClient.Models;
using TelegramClient.Telegram;
using TelegramClient.Translation;

namespace TelegramClient.Controls;

/// <summary>
/// Send side of chat translation: translates the typed text into the chat's send language and
/// keeps the sender's snapshot (typed text and translation) so it can be shown again later.
/// </summary>
public sealed class MessageSendTranslationHandler
{
    private readonly TranslationSettingsService _settingsService;
    private readonly TranslationService _translationService;

    public MessageSendTranslationHandler(
        TranslationSettingsService settingsService,
        TranslationService translationService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _translationService = translationService ?? throw new ArgumentNullException(nameof(translationService));
    }

    /// <summary>
    /// A failed translation throws, so the caller reports it and sends nothing rather than the
    /// untranslated text.
    /// </summary>
    public async Task<SendTranslationResult> PrepareAsync(
        TelegramAccountSession session,
        long chatId,
        string text,
        IReadOnlyList<MentionInfo>? mentions)
    {
        var settings = _settingsService.GetChatSettings(session, chatId);
        if (!settings.SendTranslationEnabled)
        {
            return new SendTranslationResult
            {
                SendText = text,
                SendMentions = mentions ?? [],
                OriginalText = text
            };
        }

        // A sent message gets its final id only later; its snapshot has to follow it there.
        session.MessageSendSucceeded -= OnMessageSendSucceeded;
        session.MessageSendSucceeded += OnMessageSendSucceeded;

        string translated = await _translationService.TranslateAsync(text, settings.SendTargetLanguage);

        return new SendTranslationResult
        {
            SendText = translated,
            SendMentions = RelocateMentions(translated, mentions),
            TranslationEnabled = true,
            OriginalText = text,
            TranslatedText = translated
        };
    }

    public Task SaveSentMessageAsync(TelegramAccountSession session, TdLib.TdApi.Message sentMessage, SendTranslationResult result)
    {
        return SaveSnapshotAsync(session, sentMessage, result);
    }

    /// <summary>
    /// An edit adds a newer snapshot for the same message.
    /// </summary>
    public Task SaveEditedMessageAsync(TelegramAccountSession session, TdLib.TdApi.Message editedMessage, SendTranslationResult result)
    {
        return SaveSnapshotAsync(session, editedMessage, result);
    }

    private static Task SaveSnapshotAsync(TelegramAccountSession session, TdLib.TdApi.Message message, SendTranslationResult result)
    {
        return new TranslationDatabase(session).SaveTranslationAsync(new TranslationRecord
        {
            ChatId = message.ChatId,
            MessageId = message.Id,
            IsSelf = true,
            SourceText = result.OriginalText,
            TranslatedText = result.TranslatedText
        });
    }

    private void OnMessageSendSucceeded(TelegramAccountSession session, long chatId, long oldMessageId, long newMessageId)
    {
        _ = new TranslationDatabase(session).UpdateMessageIdAsync(chatId, oldMessageId, newMessageId);
    }

    /// <summary>
    /// Mention offsets point into the typed text; each mention is looked up again in the
    /// translation and dropped when the translation no longer contains it.
    /// </summary>
    private static IReadOnlyList<MentionInfo> RelocateMentions(string translated, IReadOnlyList<MentionInfo>? mentions)
    {
        var result = new List<MentionInfo>();
        int searchFrom = 0;
        foreach (var mention in (mentions ?? []).OrderBy(m => m.Offset))
        {
            int offset = string.IsNullOrEmpty(mention.Text) ? -1 : translated.IndexOf(mention.Text, searchFrom, StringComparison.Ordinal);
            if (offset < 0)
            {
                continue;
            }

            result.Add(new MentionInfo
            {
                UserId = mention.UserId,
                Text = mention.Text,
                Offset = offset,
                Length = mention.Text.Length,
                Username = mention.Username
            });
            searchFrom = offset + mention.Text.Length;
        }

        return result;
    }
}
