/*
 * Scrolls the message list to the message that a reply points at, loading older history when that
 * message is not yet listed. The current-chat callback is checked before and after every await, so
 * switching chats during the search ends it quietly. The search stops on a hit, when the service
 * reports no more history, when a load adds no messages, or after 20 rounds.
 */
using System;
using System.Threading.Tasks;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls;

public sealed class MessageReplyNavigationHandler
{
    private readonly MessageListController _messageListController;
    private readonly ChatMessageLoader _chatMessageLoader;

    public MessageReplyNavigationHandler(MessageListController messageListController, ChatMessageLoader chatMessageLoader)
    {
        _messageListController = messageListController ?? throw new ArgumentNullException(nameof(messageListController));
        _chatMessageLoader = chatMessageLoader ?? throw new ArgumentNullException(nameof(chatMessageLoader));
    }

    public async Task NavigateAsync(MessageInfo message, TelegramChatService? chatService, Func<long> getCurrentChatId)
    {
        if (message is null)
        {
            return;
        }
        if (getCurrentChatId is null)
        {
            throw new ArgumentNullException(nameof(getCurrentChatId));
        }
        long chatId = message.ChatId;
        long targetMessageId = message.ReplyToMessageId;
        // A zero chat or zero reply target leaves nothing to navigate to.
        if (chatId == 0 || targetMessageId == 0)
        {
            return;
        }
        if (getCurrentChatId() != chatId)
        {
            return;
        }
        MessageBubbleControl? control = _messageListController.FindMessageControl(chatId, targetMessageId);
        if (control is not null)
        {
            _messageListController.JumpToMessageControl(control);
            return;
        }
        if (chatService is null)
        {
            return;
        }
        // Limits the search to 20 loads of older history; how far back that reaches depends on the
        // loader's page size.
        const int maxRound = 20;
        for (int round = 1; round <= maxRound; round++)
        {
            if (getCurrentChatId() != chatId)
            {
                return;
            }
            if (!chatService.HasMoreHistory)
            {
                break;
            }
            // The count taken before the load shows whether the load added anything. For example,
            // 300 messages before and 300 after ends the search even while HasMoreHistory is still
            // true.
            int beforeCount = _messageListController.MessageCount;
            await _chatMessageLoader.LoadOlderMessagesAsync(chatService, getCurrentChatId);
            if (getCurrentChatId() != chatId)
            {
                return;
            }
            control = _messageListController.FindMessageControl(chatId, targetMessageId);
            if (control is not null)
            {
                _messageListController.JumpToMessageControl(control);
                return;
            }
            if (_messageListController.MessageCount <= beforeCount)
            {
                break;
            }
        }
    }
}
