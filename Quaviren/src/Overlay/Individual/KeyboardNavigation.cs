using System.Linq;
using Quaviren.Desktops;
using Quaviren.Geometry;

namespace Quaviren.Overlay.Individual;

/// <summary>
/// Keyboard navigation over the individual surface's panels: focus moves
/// between panels, type-to-filter focuses the first matching desktop, and
/// the focused desktop can be activated.
/// </summary>
internal sealed class KeyboardNavigation
{
    private readonly Surface _surface;
    private readonly GridShape _shape;
    private readonly bool _wrap;
    private readonly System.Action<Desktop> _activate;

    /// <summary>
    /// Indexes Previews directly, so this relies on the previews being ordered by ZeroBasedIndex
    /// with one panel per desktop.
    /// </summary>
    private int _focusedIndex;

    public KeyboardNavigation(Surface surface, GridShape shape, bool wrap,
        System.Action<Desktop> activate)
    {
        _surface = surface;
        _shape = shape;
        _wrap = wrap;
        _activate = activate;
    }

    /// <summary>The current desktop's panel is focused first.</summary>
    public void FocusCurrent() => Focus(CurrentIndex());

    /// <summary>The very start of Exposé mode: focus on the current desktop.</summary>
    public void FadeInCurrent()
    {
        _focusedIndex = CurrentIndex();
        // Sets the index without ShowFocus so the start of the overlay fades the focus in instead
        // of snapping it.
        _surface.FadeInFocus(FocusedPreview());
    }

    public void FocusFirstMatching(string query)
    {
        DesktopMonitorPreview? match =
            _surface.Previews.FirstOrDefault(preview => preview.Desktop.Label.Matches(query));

        // No matching label falls back to the current desktop instead of leaving focus unchanged.
        Focus(match?.Desktop.ZeroBasedIndex ?? CurrentIndex());
    }

    public void ActivateFocused() => _activate(FocusedPreview().Desktop);

    private void Focus(int index)
    {
        _focusedIndex = index;
        _surface.ShowFocus(FocusedPreview());
    }

    private DesktopMonitorPreview FocusedPreview() => _surface.Previews[_focusedIndex];

    private int CurrentIndex()
        => _surface.Previews.First(preview => preview.Desktop.IsCurrent).Desktop.ZeroBasedIndex;
}
