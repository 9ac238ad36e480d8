using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;

namespace Quaviren.Overlay.Stitched;

/// <summary>
/// One screen's previews. A member of one screen's <see cref="Surface"/>, which owns how its previews are
/// laid out, animated, and where the area lands on the screen. Which preview is the focused one, which is
/// being hovered, held, and dragged — those are the surface's, not the grid's.
/// </summary>
internal sealed class ScreenGrid
{
    /// <summary>
    /// Kept though nothing in this class reads it; the grid is bound to the one screen it was built
    /// for.
    /// </summary>
    private readonly VirtualScreen _screen;

    public ScreenGrid(VirtualScreen screen, IReadOnlyList<DesktopPreview> previews)
    {
        _screen  = screen;
        Previews = previews;
    }

    public IReadOnlyList<DesktopPreview> Previews { get; }
}
