namespace Quaviren.Overlay.Interaction.KeyboardBased;

/// <summary>
/// Incremental type-ahead over all desktops: every printable keystroke extends a query that
/// stands out over every preview, and both the overview grid and the drill-down list resolve it
/// against their own named cells through <see cref="KeyboardNavigation"/>.
/// </summary>
internal sealed class DesktopSearch
{
    private readonly IKeyboardNavigableGrid _grid;
    private readonly KeyboardNavigation _keyboard;

    /// <summary>
    /// Empty means inactive; every path that empties it also hides the highlight.
    /// </summary>
    private string _query = "";

    public DesktopSearch(IKeyboardNavigableGrid grid, KeyboardNavigation keyboard)
    {
        _grid = grid;
        _keyboard = keyboard;
    }

    /// Stops being current the moment the query empties.
    public bool IsActive => _query.Length > 0;

    /// Control characters are not queries; returns whether the text was one.
    public bool Type(string text)
    {
        // Only the first character is checked: any text starting at or above a space is appended
        // whole.
        if (!IsPrintable(text))
            return false;

        _query += text;
        Apply();
        return true;
    }

    public void Backspace()
    {
        // Backspace on an empty query is a no-op, leaving focus untouched.
        if (_query.Length == 0)
            return;

        // Drops one UTF-16 char; on emptying, Apply clears the focus as a cancel would.
        _query = _query[..^1];
        Apply();
    }

    /// Emptying the query is the cancel: it dissolves the highlight and the landing focus alike.
    public void Cancel()
    {
        _query = "";
        // Applies even when already empty, so focus is cleared regardless.
        Apply();
    }

    /// A click is a different intent: the click outran the search, so only the highlight goes -
    /// the focus rests on whatever it chose.
    public void Abandon()
    {
        if (_query.Length == 0)
            return;

        _query = "";
        // Unlike Cancel, the keyboard focus is not cleared.
        _grid.HideSearch();
    }

    private void Apply()
    {
        if (_query.Length == 0)
        {
            _grid.HideSearch();
            _keyboard.ClearFocus();
            return;
        }

        _grid.ShowSearch(_query);
        // Focus jumps to the first match anew on each keystroke.
        _keyboard.FocusFirstMatching(_query);
    }

    /// <summary>
    /// Empty text counts as unprintable and is rejected.
    /// </summary>
    private static bool IsPrintable(string text) => text.Length > 0 && text[0] is not < ' ';
}
