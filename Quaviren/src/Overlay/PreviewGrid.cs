/*
 * Holds one set of desktop previews with two screen regions: the layout region, whose projection
 * the previews are arranged in, and the life-size region, whose projection is the area to fill.
 */
using Quaviren.Geometry;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.WindowsSubstrate;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Overlay;

public sealed class PreviewGrid(
    IReadOnlyList<DesktopMonitorListPreview> previews,
    ScreenRect layoutRegion,
    ScreenRect lifeSizeRegion)
{
    private readonly ScreenRect _layoutRegion = layoutRegion;
    private readonly ScreenRect _lifeSizeRegion = lifeSizeRegion;

    public IReadOnlyList<DesktopMonitorListPreview> Previews { get; } = previews;

    public OverlayRect FillArea(OverlayProjection projection)
    {
        return projection.Project(_lifeSizeRegion);
    }

    /// <summary>
    /// Projects the layout region into overlay space and has the shape divide it using the margin.
    /// Preview i is then placed in cell i, so preview order decides cell order.
    /// </summary>
    public void Layout(OverlayProjection projection, GridShape shape, double margin)
    {
        var overlayRegion = projection.Project(_layoutRegion);
        var gridLayout    = shape.In(overlayRegion, margin);

        for (var index = 0; index < Previews.Count; index++)
            Previews[index].PlaceIn(gridLayout.CellFor(index));
    }
}
