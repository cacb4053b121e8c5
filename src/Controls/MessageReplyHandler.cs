/*
 * Holds at most one message that the user is replying to, and gives its id only for the chat that
 * message belongs to. A reply picked in one chat is therefore never attached to a send in another
 * chat. GetReplyMessageId returns 0 to mean no reply.
 */
using System;
using TelegramClient.Models;

namespace TelegramClient.Controls;

public sealed class MessageReplyHandler
{
    private MessageInfo? _replyToMessage;

    public MessageInfo? CurrentMessage => _replyToMessage;

    public bool HasReply => _replyToMessage is not null;

    public void SetReply(MessageInfo message)
    {
        if (message is null)
        {
            throw new ArgumentNullException(nameof(message));
        }
        _replyToMessage = message;
    }

    public void Clear()
    {
        _replyToMessage = null;
    }

    public long GetReplyMessageId(long chatId)
    {
        if (_replyToMessage is null)
        {
            return 0;
        }
        if (_replyToMessage.ChatId != chatId)
        {
            return 0;
        }
        return _replyToMessage.MessageId;
    }

    public bool IsReplyForChat(long chatId)
    {
        return _replyToMessage is not null && _replyToMessage.ChatId == chatId;
    }
}
