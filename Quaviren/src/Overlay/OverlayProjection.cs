using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Overlay;

/// <summary>
/// Maps the virtual screen onto the overlay's area: the virtual screen's bounds land on
/// <paramref name="area"/>, each axis scaled on its own, so a rectangle keeps its place relative to
/// the whole screen.
/// </summary>
public readonly struct OverlayProjection(VirtualScreen screen, OverlayRect area)
{
    private readonly ScreenRect _screenBounds = screen.Bounds;
    private readonly OverlayRect _area = area;

    /// <summary>
    /// A 3840×1080 virtual screen onto a 1920×540 area halves both axes: a monitor at (1920, 0,
    /// 1920×1080) becomes (960, 0, 960×540).
    /// </summary>
    public OverlayRect Project(ScreenRect rect) => new(
        new OverlayPoint(
            _area.Left + (rect.Left - _screenBounds.Left) * ScaleX,
            _area.Top + (rect.Top - _screenBounds.Top) * ScaleY),
        new OverlaySize(rect.Width * ScaleX, rect.Height * ScaleY));

    private double ScaleX => _screenBounds.Width > 0 ? _area.Width / _screenBounds.Width : 0;

    private double ScaleY => _screenBounds.Height > 0 ? _area.Height / _screenBounds.Height : 0;
}
