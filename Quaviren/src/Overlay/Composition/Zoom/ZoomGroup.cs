using Quaviren.Geometry.CoordinateSystems.OverlaySpace;

namespace Quaviren.Overlay.Composition.Zoom;

/// <summary>
/// One preview grid as the open/close zoom moves it: its previews, the one zoomed into, the area the
/// group is clipped to, and the fit that makes the focus preview fill that area.
/// </summary>
internal sealed record ZoomGroup(
    IReadOnlyList<DesktopMonitorListPreviewVisual> Previews,
    DesktopMonitorListPreviewVisual Focus,
    OverlayRect FillArea,
    ZoomFit Fit);
