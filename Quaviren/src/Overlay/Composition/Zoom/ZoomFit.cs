using Quaviren.Geometry;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;

namespace Quaviren.Overlay.Composition.Zoom;

/// <summary>
/// A zoom group's transform: each point is scaled per axis, then moved by the offset. It is written
/// into the matrix cells (0,0), (1,1), (2,0) and (2,1) of the group's transform.
/// </summary>
public readonly record struct ZoomFit(PerAxisScale Scale, double OffsetRight, double OffsetDown)
{
    /// <summary>The group as laid out in the grid: no scale, no offset.</summary>
    public static ZoomFit Identity { get; } = new(PerAxisScale.Identity, 0, 0);

    /// <summary>
    /// The fit that carries <paramref name="content"/> exactly onto <paramref name="area"/>: a
    /// 480×270 preview at (100, 50) filling a 1920×1080 area at the origin scales by 4 and moves by
    /// (−400, −200).
    /// </summary>
    public static ZoomFit FillingWith(OverlayRect content, OverlayRect area)
    {
        var scale = new PerAxisScale(
            content.Width > 0 ? area.Width / content.Width : 1,
            content.Height > 0 ? area.Height / content.Height : 1);
        return new ZoomFit(
            scale,
            area.Left - content.Left * scale.Horizontal,
            area.Top - content.Top * scale.Vertical);
    }
}
