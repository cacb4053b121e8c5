/*
 * Filters TdLib messages down to the current session and chat, converts them to MessageInfo and
 * raises MessageReady once per message id. A set of shown ids, guarded by _syncRoot, blocks
 * duplicates. Reset clears it on a chat switch, and RegisterExistingMessages seeds it with
 * messages loaded in bulk. The session and chat checks are repeated after the awaited conversion
 * because either can change meanwhile.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using TdLib;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls;

public sealed class CurrentChatMessageHandler
{
    private readonly Func<TelegramAccountSession?> _getCurrentSession;
    private readonly Func<long> _getCurrentChatId;
    /// <summary>
    /// Keyed by message id alone, so the set is valid for one chat only and must be cleared when
    /// the chat changes.
    /// </summary>
    private readonly HashSet<long> _displayedMessageIds = new();
    private readonly object _syncRoot = new();

    public CurrentChatMessageHandler(
        Func<TelegramAccountSession?> getCurrentSession,
        Func<long> getCurrentChatId)
    {
        _getCurrentSession = getCurrentSession ?? throw new ArgumentNullException(nameof(getCurrentSession));
        _getCurrentChatId = getCurrentChatId ?? throw new ArgumentNullException(nameof(getCurrentChatId));
    }

    public event Action<MessageInfo>? MessageReady;

    public void Reset()
    {
        lock (_syncRoot)
        {
            _displayedMessageIds.Clear();
        }
    }

    public void RegisterExistingMessages(IEnumerable<MessageInfo> messages)
    {
        if (messages == null)
        {
            return;
        }

        lock (_syncRoot)
        {
            foreach (var message in messages)
            {
                if (message.MessageId == 0)
                {
                    continue;
                }

                _displayedMessageIds.Add(message.MessageId);
            }
        }
    }

    public bool TryRegisterMessage(MessageInfo message)
    {
        if (message == null)
        {
            return false;
        }

        // A zero id is reported as new but never recorded, so such messages are not deduplicated.
        if (message.MessageId == 0)
        {
            return true;
        }

        lock (_syncRoot)
        {
            return _displayedMessageIds.Add(message.MessageId);
        }
    }

    public async Task HandleAsync(TelegramAccountSession sourceSession, TdApi.Message message)
    {
        if (sourceSession == null || message == null)
        {
            return;
        }

        var currentSession = _getCurrentSession();
        if (!ReferenceEquals(sourceSession, currentSession))
        {
            return;
        }

        var currentChatId = _getCurrentChatId();
        if (currentChatId == 0 || message.ChatId != currentChatId)
        {
            return;
        }

        lock (_syncRoot)
        {
            // This early check skips conversion for an id already shown. The atomic Add in
            // TryRegisterMessage settles races between two handlers converting the same message.
            if (_displayedMessageIds.Contains(message.Id))
            {
                return;
            }
        }

        try
        {
            // Any exception from conversion onward is swallowed and the message is dropped.
            var messageService = new TelegramMessageService(sourceSession);
            var messageInfo = await messageService.ConvertMessageAsync(message);
            if (messageInfo == null)
            {
                return;
            }

            if (!ReferenceEquals(sourceSession, _getCurrentSession()))
            {
                return;
            }

            if (_getCurrentChatId() != message.ChatId)
            {
                return;
            }

            if (!TryRegisterMessage(messageInfo))
            {
                return;
            }

            // Raised on whatever thread the conversion continuation resumed on, not necessarily
            // the UI thread.
            MessageReady?.Invoke(messageInfo);
        }
        catch (Exception)
        {
        }
    }
}
