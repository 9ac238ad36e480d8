using System.Linq;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Geometry;

namespace Quaviren.Overlay.Interaction.KeyboardBased;

// Client-area navigation across the grid: type-ahead search, clearing the focus, and switching to the
// focused desktop. Keeps the focus index and the focus-ring drawing together; independent of the
// composition. Uses the controller only to switch and close.
internal sealed class KeyboardNavigation
{
    private readonly IKeyboardNavigableGrid _keyboardNavigableGrid;
    private readonly GridShape _gridShape;
    private readonly bool _wrap;
    private readonly OverlayController _controller;
    private int? _focusedIndex;

    public KeyboardNavigation(IKeyboardNavigableGrid keyboardNavigableGrid, GridShape gridShape, bool wrap, OverlayController controller)
    {
        _keyboardNavigableGrid = keyboardNavigableGrid;
        _gridShape = gridShape;
        _wrap = wrap;
        _controller = controller;
    }

    /// <summary>
    /// The first preview in grid order whose label matches wins; no match drops the focus rather
    /// than keeping a stale one.
    /// </summary>
    public void FocusFirstMatching(string query)
    {
        var match = _keyboardNavigableGrid.PreviewsByGridIndex
            .Select((preview, gridIndex) => (Preview: preview, GridIndex: gridIndex))
            .FirstOrDefault(entry => entry.Preview.Desktop.Label.Matches(query));
        if (match.Preview is null)
            ClearFocus();
        else
            Focus(match.GridIndex);
    }

    /// <summary>
    /// The first arrow shows the focus ring where the grid starts it; each later one moves the ring
    /// to the neighbouring cell of the grid's shape, wrapping at the edges when the grid wraps. A
    /// neighbour without a preview leaves the focus where it is.
    /// </summary>
    public void MoveFocus(Direction direction)
    {
        if (_focusedIndex is not { } index)
        {
            Focus(_keyboardNavigableGrid.FocusRingStartIndex);
            return;
        }

        var neighbor = _gridShape.Neighbor(index, direction, _wrap);
        if (neighbor < _keyboardNavigableGrid.PreviewsByGridIndex.Count)
            Focus(neighbor);
    }

    public void ClearFocus()
    {
        _focusedIndex = null;
        _keyboardNavigableGrid.HideFocus();
    }

    /// <summary>
    /// Does nothing when nothing is focused, so Enter with no focus is still reported handled but
    /// switches nowhere.
    /// </summary>
    public void SwitchToFocused()
    {
        if (_focusedIndex is { } index) _controller.SwitchToAndClose(_keyboardNavigableGrid.PreviewsByGridIndex[index].Desktop);
    }

    private void Focus(int index)
    {
        // The index is stored before the ring is drawn, so SwitchToFocused always targets the
        // desktop the ring shows.
        _focusedIndex = index;
        _keyboardNavigableGrid.ShowFocus(_keyboardNavigableGrid.PreviewsByGridIndex[index]);
    }
}
