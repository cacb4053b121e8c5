/*
 * Shows a member-search popup for @mentions typed into a message TextBox while a session and a
 * group chat are available. Each text change first shifts or drops the mentions already inserted,
 * by diffing the old and new text. RefreshAsync then reads the @query before the caret, waits
 * briefly, searches the chat's members through TdLib and fills a ListBox inside a Panel hosted on
 * the owner form. Arrow keys, Enter, Tab and mouse clicks pick a member, and InsertSelected
 * replaces the query with an @mention and records its user id, offset and length. GetMentions
 * later returns only the recorded mentions whose text is still intact at their offsets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls;

/// <summary>
/// Owns the popup Panel and ListBox it creates, but not the owner form or the TextBox.
/// </summary>
public sealed class MentionPickerController : IDisposable
{
    private readonly Form _owner;
    private readonly TextBox _textBox;
    private readonly Func<TelegramAccountSession?> _getSession;
    private readonly Func<ChatInfo?> _getCurrentChat;

    private readonly Panel _popup;
    private readonly ListBox _listBox;

    /// <summary>
    /// Cancelled whenever a newer search starts, and when the popup is hidden or the controller is
    /// disposed.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private bool _disposed;

    /// <summary>
    /// Index of the '@' that starts the query being completed; -1 when no query is active, which
    /// makes insertion do nothing.
    /// </summary>
    private int _mentionStart = -1;

    /// <summary>
    /// Set while InsertSelected writes the text, so the TextChanged that this raises neither diffs
    /// offsets nor starts a search.
    /// </summary>
    private bool _inserting;
    /// <summary>
    /// The text as of the previous change, used as the baseline for UpdateMentionPositions.
    /// </summary>
    private string _lastText = "";

    private readonly List<MentionMember> _members = new();
    /// <summary>
    /// Mentions inserted so far, with offsets kept in step with later edits; GetMentions filters
    /// them.
    /// </summary>
    private readonly List<MentionInfo> _selectedMentions = new();

    public MentionPickerController(
        Form owner,
        TextBox textBox,
        Func<TelegramAccountSession?> getSession,
        Func<ChatInfo?> getCurrentChat)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _textBox = textBox ?? throw new ArgumentNullException(nameof(textBox));
        _getSession = getSession ?? throw new ArgumentNullException(nameof(getSession));
        _getCurrentChat = getCurrentChat ?? throw new ArgumentNullException(nameof(getCurrentChat));

        _popup = new Panel
        {
            Visible = false,
            Width = 320,
            Height = 220,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Window
        };

        _listBox = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            IntegralHeight = false,
            Font = _textBox.Font
        };

        _popup.Controls.Add(_listBox);

        // Placed on the owner form so PositionPopup can set its location above or below the box in
        // the form's coordinates.
        _owner.Controls.Add(_popup);
        _popup.BringToFront();

        _textBox.TextChanged += TextBox_TextChanged;
        _textBox.KeyDown += TextBox_KeyDown;
        _textBox.LostFocus += TextBox_LostFocus;

        _listBox.MouseDoubleClick += ListBox_MouseDoubleClick;
        _listBox.MouseDown += ListBox_MouseDown;

        _lastText = _textBox.Text ?? "";
    }

    public IReadOnlyList<MentionInfo> GetMentions(string text)
    {
        if (string.IsNullOrEmpty(text) || _selectedMentions.Count == 0)
        {
            return Array.Empty<MentionInfo>();
        }

        var result = new List<MentionInfo>();

        foreach (var mention in _selectedMentions)
        {
            // Entries whose span no longer fits the text, or whose characters changed, are left
            // out. Example: a mention at offset 3 with length 4 in "hi @bob" reads Substring(3, 4)
            // = "@bob" and is kept if that is its Text.
            if (mention.Offset < 0 ||
                mention.Length <= 0 ||
                mention.Offset + mention.Length > text.Length)
            {
                continue;
            }

            string actual = text.Substring(mention.Offset, mention.Length);

            if (string.Equals(actual, mention.Text, StringComparison.Ordinal))
            {
                // New objects are returned, so changes the caller makes to them don't reach the
                // tracked list.
                result.Add(new MentionInfo
                {
                    UserId = mention.UserId,
                    Text = mention.Text,
                    Offset = mention.Offset,
                    Length = mention.Length,
                    Username = mention.Username
                });
            }
        }

        return result;
    }

    public void ClearMentions()
    {
        _selectedMentions.Clear();
        // Resets the diff baseline, so the next change isn't compared against text that held the
        // cleared mentions.
        _lastText = _textBox.Text ?? "";
    }

    private async void TextBox_TextChanged(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        string newText = _textBox.Text ?? "";

        // Offsets are adjusted against the previous text before it is overwritten. During
        // InsertSelected they were already adjusted directly.
        if (!_inserting)
        {
            UpdateMentionPositions(_lastText, newText);
        }

        _lastText = newText;

        if (_inserting)
        {
            return;
        }

        // This handler is async void, so exceptions are caught here. Cancellation by a newer
        // keystroke is expected and ignored; any other failure hides the popup.
        try
        {
            await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            Hide();
        }
    }

    private void UpdateMentionPositions(string oldText, string newText)
    {
        if (_selectedMentions.Count == 0)
        {
            return;
        }

        if (string.Equals(oldText, newText, StringComparison.Ordinal))
        {
            return;
        }

        // The edit is taken to be the single range between the longest common prefix and, after
        // it, the longest common suffix.
        int prefix = 0;
        int maxPrefix = Math.Min(oldText.Length, newText.Length);

        while (prefix < maxPrefix &&
               oldText[prefix] == newText[prefix])
        {
            prefix++;
        }

        int oldSuffix = oldText.Length;
        int newSuffix = newText.Length;

        // The suffix scan stops at the prefix so the two never overlap, as happens when a repeated
        // character is typed.
        while (oldSuffix > prefix &&
               newSuffix > prefix &&
               oldText[oldSuffix - 1] == newText[newSuffix - 1])
        {
            oldSuffix--;
            newSuffix--;
        }

        int replacedStart = prefix;
        int replacedEnd = oldSuffix;

        int oldLength = replacedEnd - replacedStart;
        int newLength = newSuffix - prefix;
        // Example: typing "X" in front of "@bob hi" gives prefix 0, oldSuffix 0 and newSuffix 1,
        // so the replaced range is [0, 0), newLength is 1 and delta is +1.
        int delta = newLength - oldLength;

        // Walks backwards so RemoveAt doesn't skip entries. A mention starting at or after the
        // edit's end shifts by delta, so the +1 above moves a mention at 0 to 1. A mention ending
        // at or before the edit's start stays; any overlap, including typing inside one, drops it.
        for (int i = _selectedMentions.Count - 1; i >= 0; i--)
        {
            var mention = _selectedMentions[i];

            int mentionStart = mention.Offset;
            int mentionEnd = mention.Offset + mention.Length;

            if (replacedEnd <= mentionStart)
            {
                mention.Offset += delta;
                continue;
            }

            if (replacedStart >= mentionEnd)
            {
                continue;
            }

            _selectedMentions.RemoveAt(i);
        }
    }

    private async Task RefreshAsync()
    {
        TelegramAccountSession? session = _getSession();
        ChatInfo? chat = _getCurrentChat();

        // Hides the popup unless there is a session and a chat whose IsGroup isn't false and whose
        // ChatId is nonzero.
        if (session == null ||
            chat == null ||
            chat.IsGroup == false ||
            chat.ChatId == 0)
        {
            Hide();
            return;
        }

        if (!TryGetMentionQuery(out int mentionStart, out string query))
        {
            Hide();
            return;
        }

        _mentionStart = mentionStart;

        // Any search still in flight is cancelled before a new token is issued.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();

        CancellationToken token = _searchCts.Token;

        // Debounce: a keystroke within 120 ms cancels this delay, which then throws
        // OperationCanceledException for TextBox_TextChanged to swallow.
        await Task.Delay(120, token);

        if (token.IsCancellationRequested)
        {
            return;
        }

        // Asks for at most 30 members matching the query.
        var members =
            await session.TdClient.ExecuteAsync<TdLib.TdApi.ChatMembers>(
                new TdLib.TdApi.SearchChatMembers
                {
                    ChatId = chat.ChatId,
                    Query = query,
                    Limit = 30,
                    Filter = new TdLib.TdApi.ChatMembersFilter.ChatMembersFilterMembers()
                });

        // Cancellation is rechecked after every await, so a stale search never replaces the list
        // of a newer one.
        if (token.IsCancellationRequested)
        {
            return;
        }

        var result = new List<MentionMember>();

        if (members?.Members != null)
        {
            foreach (var member in members.Members)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Senders that are not users are skipped, and so are user ids at or below zero.
                if (member?.MemberId is not TdLib.TdApi.MessageSender.MessageSenderUser user)
                {
                    continue;
                }

                long userId = user.UserId;

                if (userId <= 0)
                {
                    continue;
                }

                try
                {
                    // Details are fetched one member at a time; a failing lookup only leaves that
                    // member out, through the empty catch.
                    TdLib.TdApi.User? detail =
                        await session.TdClient.ExecuteAsync<TdLib.TdApi.User>(
                            new TdLib.TdApi.GetUser
                            {
                                UserId = userId
                            });

                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    if (detail == null)
                    {
                        continue;
                    }

                    // Example: FirstName " Ann " with a null LastName gives "Ann " and then "Ann"
                    // after trimming. When both are blank, the name falls back to "@" plus the
                    // username, then to a fixed label plus the id.
                    string fullName =
                        (
                            (detail.FirstName?.Trim() ?? "") +
                            " " +
                            (detail.LastName?.Trim() ?? "")
                        ).Trim();

                    string username = GetPrimaryUsername(detail);

                    if (string.IsNullOrWhiteSpace(fullName))
                    {
                        fullName = !string.IsNullOrWhiteSpace(username)
                            ? "@" + username
                            : "用户 " + userId;
                    }

                    result.Add(new MentionMember
                    {
                        UserId = userId,
                        DisplayName = fullName,
                        Username = username
                    });
                }
                catch
                {
                }
            }
        }

        if (token.IsCancellationRequested)
        {
            return;
        }

        ShowMembers(result);
    }

    private bool TryGetMentionQuery(
        out int mentionStart,
        out string query)
    {
        mentionStart = -1;
        query = "";

        // Example: text "hi @al" with the caret at 6. LastIndexOf('@', 5) is 3, text[2] is a
        // space, and the query is Substring(4, 2) = "al".
        string text = _textBox.Text ?? "";
        int selection = _textBox.SelectionStart;

        if (selection <= 0 || selection > text.Length)
        {
            return false;
        }

        int at = text.LastIndexOf('@', selection - 1);

        if (at < 0)
        {
            return false;
        }

        // An '@' that directly follows a non-space character, as in "a@b", doesn't start a
        // mention.
        if (at > 0 && !char.IsWhiteSpace(text[at - 1]))
        {
            return false;
        }

        string candidate = text.Substring(at + 1, selection - at - 1);

        // Whitespace between the '@' and the caret means the caret has left the word. A bare "@"
        // gives an empty query, which is still searched.
        if (candidate.Any(char.IsWhiteSpace))
        {
            return false;
        }

        if (candidate.Length > 50)
        {
            return false;
        }

        mentionStart = at;
        query = candidate;

        return true;
    }

    private void ShowMembers(List<MentionMember> members)
    {
        if (_disposed)
        {
            return;
        }

        // _members and the list items hold the same entries in the same order.
        _members.Clear();
        _members.AddRange(members);

        _listBox.BeginUpdate();

        try
        {
            _listBox.Items.Clear();

            foreach (var member in _members)
            {
                _listBox.Items.Add(member);
            }
        }
        finally
        {
            _listBox.EndUpdate();
        }

        if (_listBox.Items.Count == 0)
        {
            Hide();
            return;
        }

        // The first entry is preselected so Enter or Tab can insert right away.
        _listBox.SelectedIndex = 0;

        PositionPopup();

        _popup.Visible = true;
        _popup.BringToFront();
    }

    private void PositionPopup()
    {
        // The TextBox's top-left corner is mapped through screen coordinates into the owner's
        // client space, where the popup lives.
        Point screenPoint =
            _textBox.PointToScreen(Point.Empty);

        Point clientPoint =
            _owner.PointToClient(screenPoint);

        int x = clientPoint.X;

        // The popup goes above the box with a 4-pixel gap; if that would be above the owner's top,
        // it goes 4 pixels below instead. Example: a box at y 150 with a popup height of 220 gives
        // -74, so y becomes 150 + box height + 4.
        int y =
            clientPoint.Y -
            _popup.Height -
            4;

        if (y < 0)
        {
            y =
                clientPoint.Y +
                _textBox.Height +
                4;
        }

        // The popup is pulled left to keep an 8-pixel margin from the right edge, then clamped at
        // 0 when the owner is narrow.
        if (x + _popup.Width > _owner.ClientSize.Width)
        {
            x =
                _owner.ClientSize.Width -
                _popup.Width -
                8;
        }

        if (x < 0)
        {
            x = 0;
        }

        _popup.Location = new Point(x, y);
    }

    private void TextBox_KeyDown(
        object? sender,
        KeyEventArgs e)
    {
        // Keys pass through untouched unless the popup is showing.
        if (!_popup.Visible)
        {
            return;
        }

        if (e.KeyCode == Keys.Down)
        {
            // Down and Up wrap around the ends of the list.
            if (_listBox.Items.Count > 0)
            {
                int index =
                    _listBox.SelectedIndex + 1;

                if (index >= _listBox.Items.Count)
                {
                    index = 0;
                }

                _listBox.SelectedIndex = index;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.Up)
        {
            if (_listBox.Items.Count > 0)
            {
                int index =
                    _listBox.SelectedIndex - 1;

                if (index < 0)
                {
                    index =
                        _listBox.Items.Count - 1;
                }

                _listBox.SelectedIndex = index;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        // SuppressKeyPress stops Enter and Tab from reaching the TextBox as typed characters while
        // they pick the member.
        if (e.KeyCode == Keys.Enter ||
            e.KeyCode == Keys.Tab)
        {
            InsertSelected();

            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.Escape)
        {
            Hide();

            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    private void ListBox_MouseDown(
        object? sender,
        MouseEventArgs e)
    {
        // Selects the row under the pointer on press, so a double click inserts the row that was
        // clicked.
        int index =
            _listBox.IndexFromPoint(e.Location);

        if (index >= 0 &&
            index < _listBox.Items.Count)
        {
            _listBox.SelectedIndex = index;
        }
    }

    private void ListBox_MouseDoubleClick(
        object? sender,
        MouseEventArgs e)
    {
        InsertSelected();
    }

    private void InsertSelected()
    {
        if (_listBox.SelectedItem is not MentionMember member)
        {
            return;
        }

        // With no active query, as after Hide, there is nothing to replace.
        if (_mentionStart < 0)
        {
            return;
        }

        string text = _textBox.Text ?? "";
        int selection = _textBox.SelectionStart;

        // If the caret has moved before the '@', the range to replace is gone, so the popup just
        // closes.
        if (selection < _mentionStart)
        {
            Hide();
            return;
        }

        string mentionText;

        // The username is preferred; otherwise the display name, which may contain spaces, is
        // written after the '@'.
        if (!string.IsNullOrWhiteSpace(member.Username))
        {
            mentionText = "@" + member.Username;
        }
        else
        {
            mentionText = "@" + member.DisplayName;
        }

        // Everything from the '@' up to the caret is replaced, and the text after the caret stays.
        // Example: "hi @al there" with the '@' at 3, the caret at 6 and username alice gives "hi
        // @alice  there", the caret at 3 + 6 + 1 = 10, and later mentions shifted by 6 + 1 - 3 =
        // 4.
        string before = text.Substring(0, _mentionStart);
        string after = text.Substring(selection);

        string newText =
            before +
            mentionText +
            " " +
            after;

        int replaceStart = _mentionStart;
        int replaceEnd = selection;

        // Mentions overlapping the replaced range are dropped. Mentions after it move by the change
        // in length here, because the _inserting flag turns off the diff update.
        _selectedMentions.RemoveAll(mention =>
        {
            int start = mention.Offset;
            int end = mention.Offset + mention.Length;

            return start < replaceEnd && end > replaceStart;
        });

        foreach (var mention in _selectedMentions)
        {
            if (mention.Offset >= replaceEnd)
            {
                mention.Offset += mentionText.Length + 1 - (replaceEnd - replaceStart);
            }
        }

        _selectedMentions.Add(new MentionInfo
        {
            UserId = member.UserId,
            Text = mentionText,
            Offset = _mentionStart,
            Length = mentionText.Length,
            Username = member.Username
        });

        // The list is kept ordered by offset.
        _selectedMentions.Sort((a, b) =>
            a.Offset.CompareTo(b.Offset));

        _inserting = true;

        try
        {
            // Setting Text raises TextChanged while _inserting is true, so it neither rediffs the
            // offsets adjusted above nor starts another search.
            _textBox.Text = newText;
            _lastText = newText;

            _textBox.SelectionStart =
                before.Length +
                mentionText.Length +
                1;

            _textBox.SelectionLength = 0;
            // Focus returns to the TextBox, for example after a double click in the list.
            _textBox.Focus();
        }
        finally
        {
            _inserting = false;
        }

        Hide();
    }

    private static string GetPrimaryUsername(
        TdLib.TdApi.User user)
    {
        // Returns the first non-blank active username, trimmed, or an empty string when there is
        // none.
        if (user?.Usernames?.ActiveUsernames == null)
        {
            return "";
        }

        foreach (string username in user.Usernames.ActiveUsernames)
        {
            if (!string.IsNullOrWhiteSpace(username))
            {
                return username.Trim();
            }
        }

        return "";
    }

    private async void TextBox_LostFocus(
        object? sender,
        EventArgs e)
    {
        // The wait lets focus settle, for example on a click into the popup list, before deciding.
        // The popup is hidden only if it doesn't hold focus by then.
        await Task.Delay(150);

        if (_disposed)
        {
            return;
        }

        if (!_popup.ContainsFocus)
        {
            Hide();
        }
    }

    public void Hide()
    {
        _popup.Visible = false;
        // A search still waiting for its answer must not show the popup again.
        _searchCts?.Cancel();
        // Clearing the start makes InsertSelected do nothing until the next query is found.
        _mentionStart = -1;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Only the popup and its list are disposed; the owner form and the TextBox stay with the
        // caller.
        _disposed = true;

        _searchCts?.Cancel();
        _searchCts?.Dispose();

        _textBox.TextChanged -= TextBox_TextChanged;
        _textBox.KeyDown -= TextBox_KeyDown;
        _textBox.LostFocus -= TextBox_LostFocus;

        _listBox.MouseDoubleClick -= ListBox_MouseDoubleClick;
        _listBox.MouseDown -= ListBox_MouseDown;

        _selectedMentions.Clear();

        if (_owner.Controls.Contains(_popup))
        {
            _owner.Controls.Remove(_popup);
        }

        _popup.Dispose();
    }

    private sealed class MentionMember
    {
        public long UserId { get; init; }

        public string DisplayName { get; init; } = "";

        public string Username { get; init; } = "";

        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Username))
            {
                return DisplayName + "    @" + Username;
            }

            return DisplayName;
        }
    }
}
