/*
 * Turns an editable ComboBox into a searchable picker over SupportedLanguages. Typing filters the
 * item list through SupportedLanguages.Search and opens the drop-down. Picking an item or closing
 * the list snaps the text to that language's display string. The chosen language is cached in
 * _selectedLanguage but checked against the current text on every read, so editing the text away
 * from it leaves nothing resolved unless the new text names another language. The _updating flag
 * is set around every programmatic change so the event handlers ignore the controller's own edits.
 * Callers set a value with SelectLanguage and read it back through SelectedLanguage or
 * SelectedLanguageTag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TelegramClient.Models;

namespace TelegramClient.Controls;

/// <summary>
/// Does not own the ComboBox: Dispose only detaches the handlers and leaves the control alive.
/// </summary>
public sealed class LanguageComboBoxController : IDisposable
{
    private readonly ComboBox _comboBox;
    /// <summary>
    /// True while the controller itself changes items, text or selection; each handler returns at
    /// once when it is set.
    /// </summary>
    private bool _updating;
    private bool _disposed;
    /// <summary>
    /// Last resolved language; it is only trusted while the box text still equals its ToString,
    /// ignoring case.
    /// </summary>
    private LanguageInfo? _selectedLanguage;

    public LanguageComboBoxController(ComboBox comboBox)
    {
        _comboBox = comboBox
            ?? throw new ArgumentNullException(nameof(comboBox));

        Initialize();
    }

    public LanguageInfo? SelectedLanguage
    {
        get
        {
            if (_disposed)
            {
                return null;
            }

            // Fast path: the cached language is kept as long as the visible text is still its
            // display string.
            if (_selectedLanguage is not null &&
                string.Equals(
                    SafeGetText(),
                    _selectedLanguage.ToString(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return _selectedLanguage;
            }

            string text = SafeGetText();

            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Otherwise the text is resolved afresh. A hit refreshes the cache; a miss returns
            // null without touching the cache.
            LanguageInfo? language = FindLanguageByText(text);

            if (language != null)
            {
                _selectedLanguage = language;
            }

            return language;
        }
    }

    public string? SelectedLanguageTag
    {
        get
        {
            return SelectedLanguage?.LanguageTag;
        }
    }

    private void Initialize()
    {
        // DropDown lets the user type. The built-in autocomplete is off because TextUpdate does
        // the filtering.
        _comboBox.DropDownStyle = ComboBoxStyle.DropDown;
        _comboBox.AutoCompleteMode = AutoCompleteMode.None;
        _comboBox.IntegralHeight = false;
        _comboBox.MaxDropDownItems = 12;

        // Starts with the unfiltered list of every supported language.
        ReplaceItems(SupportedLanguages.All);

        _comboBox.TextUpdate += ComboBox_TextUpdate;
        _comboBox.SelectionChangeCommitted += ComboBox_SelectionChangeCommitted;
        _comboBox.DropDownClosed += ComboBox_DropDownClosed;
    }

    public void SelectLanguage(string? languageTag)
    {
        if (_disposed)
        {
            return;
        }

        // Blank or unknown tags are ignored and leave the current text and cache unchanged.
        if (string.IsNullOrWhiteSpace(languageTag))
        {
            return;
        }

        LanguageInfo? language =
            SupportedLanguages.Get(languageTag);

        if (language == null)
        {
            return;
        }

        _updating = true;

        try
        {
            _selectedLanguage = language;

            SafeCloseDropDown();

            // The list may still be filtered from earlier typing, so the full list is restored
            // first; otherwise SelectItemByLanguageTag might not find the item.
            ReplaceItems(SupportedLanguages.All);

            SafeSetText(language.ToString());

            SelectItemByLanguageTag(language.LanguageTag);

            SafeMoveCaretToEnd();
        }
        finally
        {
            _updating = false;
        }
    }

    public bool HasValidSelection()
    {
        return SelectedLanguage != null;
    }

    private void ComboBox_TextUpdate(object? sender, EventArgs e)
    {
        if (_disposed || _updating)
        {
            return;
        }

        // Text and caret are read before the items are replaced, because rebuilding the list can
        // disturb both. They are written back afterwards.
        string text = SafeGetText();

        int selectionStart = SafeGetSelectionStart();

        IReadOnlyList<LanguageInfo> matches =
            SupportedLanguages.Search(text);

        _updating = true;

        try
        {
            // The cache follows the typed text exactly. A full match of a display string, name or
            // tag sets it; anything else clears it to null.
            _selectedLanguage = FindLanguageByText(text);

            ReplaceItems(matches);

            SafeSetText(text);

            // The caret goes back to where the user was typing, clamped to the text length, with
            // no selected range.
            SafeSetSelection(
                Math.Min(selectionStart, text.Length),
                0);

            // The list opens only when there is something to show; SafeOpenDropDown also requires
            // the box to have focus.
            if (matches.Count > 0)
            {
                SafeOpenDropDown();
            }
            else
            {
                SafeCloseDropDown();
            }
        }
        finally
        {
            _updating = false;
        }
    }

    private void ComboBox_SelectionChangeCommitted(object? sender, EventArgs e)
    {
        if (_disposed || _updating)
        {
            return;
        }

        // Fires for picks made by the user; no selection, or a selected item that isn't a
        // LanguageInfo, is ignored.
        LanguageInfo? language = SafeGetSelectedLanguage();

        if (language == null)
        {
            return;
        }

        _updating = true;

        try
        {
            _selectedLanguage = language;

            SafeSetText(language.ToString());
            SafeMoveCaretToEnd();
        }
        finally
        {
            _updating = false;
        }
    }

    private void ComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        if (_disposed || _updating)
        {
            return;
        }

        // Closing the list without a pick falls back to resolving the typed text. If neither gives
        // a language, the text is left as typed.
        LanguageInfo? language = SafeGetSelectedLanguage();

        if (language == null)
        {
            language = FindLanguageByText(SafeGetText());
        }

        if (language == null)
        {
            return;
        }

        _updating = true;

        try
        {
            _selectedLanguage = language;

            SafeSetText(language.ToString());
            SafeMoveCaretToEnd();
        }
        finally
        {
            _updating = false;
        }
    }

    private void ReplaceItems(IEnumerable<LanguageInfo> languages)
    {
        if (_disposed || _comboBox.IsDisposed)
        {
            return;
        }

        // A null source empties the list. The source is copied to a list before Items.Clear, so it
        // is enumerated only once.
        var safeLanguages =
            languages?.ToList() ?? new List<LanguageInfo>();

        // BeginUpdate and EndUpdate batch the clear and the adds into one repaint; the finally
        // keeps EndUpdate paired even if an add throws.
        _comboBox.BeginUpdate();

        try
        {
            _comboBox.Items.Clear();

            foreach (LanguageInfo language in safeLanguages)
            {
                _comboBox.Items.Add(language);
            }
        }
        finally
        {
            _comboBox.EndUpdate();
        }
    }

    private void SelectItemByLanguageTag(string? languageTag)
    {
        if (_disposed || _comboBox.IsDisposed)
        {
            return;
        }

        // The first item whose tag matches, ignoring case, wins. With no match the current
        // selection is left as is.
        for (int i = 0; i < _comboBox.Items.Count; i++)
        {
            if (_comboBox.Items[i] is LanguageInfo language &&
                string.Equals(
                    language.LanguageTag,
                    languageTag,
                    StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    _comboBox.SelectedIndex = i;
                }
                catch (ArgumentOutOfRangeException)
                {
                }

                return;
            }
        }
    }

    private LanguageInfo? SafeGetSelectedLanguage()
    {
        if (_disposed || _comboBox.IsDisposed)
        {
            return null;
        }

        try
        {
            int selectedIndex = _comboBox.SelectedIndex;

            // The index is range-checked against Items, so a stale SelectedIndex yields null
            // instead of an exception.
            if (selectedIndex < 0 ||
                selectedIndex >= _comboBox.Items.Count)
            {
                return null;
            }

            return _comboBox.Items[selectedIndex] as LanguageInfo;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private LanguageInfo? FindLanguageByText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The input is trimmed and compared case-insensitively against each language's display
        // string, Name and LanguageTag. The first language in SupportedLanguages.All order that
        // matches any of the three is returned.
        string normalized = text.Trim();

        return SupportedLanguages.All.FirstOrDefault(x =>
            string.Equals(
                x.ToString(),
                normalized,
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                x.Name,
                normalized,
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                x.LanguageTag,
                normalized,
                StringComparison.OrdinalIgnoreCase));
    }

    private string SafeGetText()
    {
        if (_disposed || _comboBox.IsDisposed)
        {
            return string.Empty;
        }

        try
        {
            // The text is returned as typed, so writing it back keeps a space just typed between
            // words; the lookups trim it themselves.
            return _comboBox.Text ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private void SafeSetText(string text)
    {
        if (_disposed || _comboBox.IsDisposed)
        {
            return;
        }

        try
        {
            _comboBox.Text = text ?? string.Empty;
        }
        catch (ArgumentOutOfRangeException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private int SafeGetSelectionStart()
    {
        if (_disposed || _comboBox.IsDisposed)
        {
            return 0;
        }

        try
        {
            return _comboBox.SelectionStart;
        }
        catch
        {
            return 0;
        }
    }

    private void SafeSetSelection(
        int start,
        int length)
    {
        if (_disposed || _comboBox.IsDisposed)
        {
            return;
        }

        try
        {
            // Both values are clamped to the current text. Example: a text of length 5 with start
            // 8 and length 3 gives start 5 and length min(3, 0) = 0.
            int textLength = _comboBox.Text?.Length ?? 0;

            start =
                Math.Max(
                    0,
                    Math.Min(start, textLength));

            length =
                Math.Max(
                    0,
                    Math.Min(length, textLength - start));

            _comboBox.SelectionStart = start;
            _comboBox.SelectionLength = length;
        }
        catch
        {
        }
    }

    private void SafeMoveCaretToEnd()
    {
        // The length is the text's as typed, so the caret lands after any trailing spaces too.
        string text = SafeGetText();

        SafeSetSelection(text.Length, 0);
    }

    private void SafeOpenDropDown()
    {
        if (_disposed || _comboBox.IsDisposed)
        {
            return;
        }

        try
        {
            if (_comboBox.Items.Count > 0 &&
                _comboBox.Focused)
            {
                _comboBox.DroppedDown = true;
            }
        }
        catch
        {
        }
    }

    private void SafeCloseDropDown()
    {
        if (_disposed || _comboBox.IsDisposed)
        {
            return;
        }

        try
        {
            if (_comboBox.DroppedDown)
            {
                _comboBox.DroppedDown = false;
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so any later call sees a disposed controller: the getters return
        // null and the methods do nothing.
        _disposed = true;

        _comboBox.TextUpdate -= ComboBox_TextUpdate;
        _comboBox.SelectionChangeCommitted -= ComboBox_SelectionChangeCommitted;
        _comboBox.DropDownClosed -= ComboBox_DropDownClosed;

        _selectedLanguage = null;
    }
}
