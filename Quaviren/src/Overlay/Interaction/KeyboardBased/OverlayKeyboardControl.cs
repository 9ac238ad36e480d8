using Quaviren.Geometry;

namespace Quaviren.Overlay.Interaction.KeyboardBased;

// Turns keystrokes into the overlay's actions: arrows move the focus, Space/Enter switch to the focused
// desktop, Escape dismisses (or clears search), Backspace edits the search, and text input joins it.
// Pure rules over a regular window and its Grid -- no Win32/composition.
internal class OverlayKeyboardControl
{
    private readonly IOverlayWindow _window;

    public OverlayKeyboardControl(IOverlayWindow window)
    {
        _window = window;
    }

    // True if the key had a meaning for the overlay, so the window marks the message handled.
    public bool OnKey(OverlayKey key)
    {
        switch (key)
        {
            case OverlayKey.Left: Grid?.MoveFocus(Direction.Left); break;
            case OverlayKey.Right: Grid?.MoveFocus(Direction.Right); break;
            case OverlayKey.Up: Grid?.MoveFocus(Direction.Up); break;
            case OverlayKey.Down: Grid?.MoveFocus(Direction.Down); break;
            // Enter switches even mid-search, since a search focuses its first match.
            case OverlayKey.Enter:
                Grid?.SwitchToFocused();
                break;
            // While searching, Space is left unhandled so it reaches text input and joins the
            // query.
            case OverlayKey.Space:
                if (IsSearching) return false;
                Grid?.SwitchToFocused();
                break;
            // Outside a search Backspace has no meaning and is passed on unhandled.
            case OverlayKey.Backspace:
                if (!IsSearching) return false;
                Grid?.BackspaceSearch();
                break;
            case OverlayKey.Escape:
                Grid?.DismissOrClearSearch();
                break;
            default:
                return false;
        }
        return true;
    }

    // Printable text (already in the session's layout) joins the search; true if it did.
    public bool OnTextInput(string text) => Grid?.TypeIntoSearch(text) ?? false;

    /// <summary>
    /// Read through the window each time, since the grid can be absent; every action above is then
    /// a no-op.
    /// </summary>
    private OverlayGrid? Grid => _window.Grid;
    private bool IsSearching => Grid?.IsSearching ?? false;
}
