namespace Quaviren.Overlay.Individual;

/// <summary>
/// The keyboard lens onto this desktop. Typing opens it and narrows the view to
/// what matches; it closes when the text is emptied, at escape, or when the
/// desktop loses the foreground.
/// </summary>
internal sealed class DesktopSearch
{
    private readonly Surface _surface;
    private readonly KeyboardNavigation _keyboard;
    private string _query = "";

    public DesktopSearch(Surface surface, KeyboardNavigation keyboard)
    {
        _surface = surface;
        _keyboard = keyboard;
    }

    public bool IsActive => _query.Length > 0;

    public bool Type(string text)
    {
        if (!IsPrintable(text))
            return false;
        _query += text;
        Apply();
        return true;
    }

    public void Backspace()
    {
        // With an empty query there is nothing to remove, and the view is left untouched.
        if (_query.Length == 0)
            return;
        _query = _query[..^1];
        Apply();
    }

    /// <summary>Escape at the desktop closes the lens.</summary>
    public void Cancel()
    {
        _query = "";
        Apply();
    }

    /// <summary>The desktop lost the foreground. The lens closes quietly, without
    /// stealing focus back.</summary>
    public void Abandon()
    {
        if (_query.Length == 0)
            return;
        _query = "";
        // Hides directly instead of calling Apply, so neither focus call runs.
        _surface.HideSearch();
    }

    private void Apply()
    {
        // An emptied query hands focus back to the current item; otherwise focus moves to the
        // first match.
        if (_query.Length == 0) { _surface.HideSearch(); _keyboard.FocusCurrent(); }
        else { _surface.ShowSearch(_query); _keyboard.FocusFirstMatching(_query); }
    }

    /// <summary>
    /// Checks only the first character, so empty text or a leading control character is refused.
    /// </summary>
    private static bool IsPrintable(string text) =>
        text.Length > 0 && text[0] >= 0x20;
}
