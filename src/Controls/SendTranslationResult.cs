using System.Collections.Generic;
using TelegramClient.Models;

namespace TelegramClient.Controls;

/// <summary>
/// What MessageSendController sends or edits: SendText is the translation when the chat's send
/// translation is on, otherwise the typed text. OriginalText and TranslatedText are what the own
/// bubble shows.
/// </summary>
public sealed class SendTranslationResult
{
    public string SendText { get; set; } = string.Empty;

    public IReadOnlyList<MentionInfo> SendMentions { get; set; } = [];

    public bool TranslationEnabled { get; set; }

    public string OriginalText { get; set; } = string.Empty;

    public string TranslatedText { get; set; } = string.Empty;
}
