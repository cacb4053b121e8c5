/*
 * Checks the arguments for sending text or a photo to a chat, then passes each send to a new
 * TelegramMessageService built from the caller's session and returns the resulting TDLib message.
 */
using TelegramClient.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static TdLib.TdApi;
using Message = TdLib.TdApi.Message;

namespace TelegramClient.Telegram;

public sealed class TelegramMessageSendHandler
{
    /// <summary>
    /// Sends text with an empty mention list by delegating to the overload below, so the checks
    /// live in one place.
    /// </summary>
    public Task<Message> SendTextAsync(
        TelegramAccountSession session,
        long chatId,
        string text,
        long replyMessageId = 0)
    {
        return SendTextAsync(session, chatId, text, Array.Empty<MentionInfo>(), replyMessageId);
    }

    public async Task<Message> SendTextAsync(
        TelegramAccountSession session,
        long chatId,
        string text,
        IReadOnlyList<MentionInfo> mentions,
        long replyMessageId = 0)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A chat id of zero counts as missing.
        if (chatId == 0)
        {
            throw new ArgumentException("ChatId 不能为空。", nameof(chatId));
        }

        // Blank or whitespace-only text is not sent, and the caller gets null instead of an
        // exception, unlike a blank photo path.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The handler keeps no service between sends, because it builds a new one on each call.
        var sendService = new TelegramMessageService(session);
        return await sendService.SendTextMessageAsync(chatId, text, mentions, replyMessageId).ConfigureAwait(false);
    }

    public async Task<Message> SendPhotoAsync(
        TelegramAccountSession session,
        long chatId,
        string filePath)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (chatId == 0)
        {
            throw new ArgumentException("ChatId 不能为空。", nameof(chatId));
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("图片路径不能为空。", nameof(filePath));
        }

        var sendService = new TelegramMessageService(session);
        return await sendService.SendPhotoAsync(chatId, filePath).ConfigureAwait(false);
    }
}
