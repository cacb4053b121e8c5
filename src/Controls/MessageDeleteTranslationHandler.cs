/*
 * Marks a batch of messages as deleted in the translation database of the session they came from,
 * skipping zero ids. Any exception, even one partway through the loop, is swallowed. The ids after
 * it stay unmarked, and the caller never sees an error.
 */
using System;
using System.Threading.Tasks;
using TelegramClient.Translation;

namespace TelegramClient.Controls;

public sealed class MessageDeleteTranslationHandler
{
    public async Task HandleAsync(
        Telegram.TelegramAccountSession sourceSession,
        long chatId,
        long[] messageIds)
    {
        if (sourceSession is null)
        {
            return;
        }

        if (chatId == 0)
        {
            return;
        }

        if (messageIds is null || messageIds.Length == 0)
        {
            return;
        }

        try
        {
            TranslationDatabase translationDatabase = new(sourceSession);

            foreach (long messageId in messageIds)
            {
                if (messageId == 0)
                {
                    continue;
                }

                await translationDatabase.MarkMessageDeletedAsync(
                    chatId,
                    messageId,
                    operatorUserId: "unknown");
            }
        }
        catch (Exception)
        {
            // 数据库删除标记失败不影响主流程。
        }
    }
}
