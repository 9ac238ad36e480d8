namespace Quaviren.Geometry.CoordinateSystems.OverlaySpace;

/// <summary>
/// A position in Overlay space: rightwards and downwards from the overlay window's top-left corner.
/// </summary>
public readonly record struct OverlayPoint(double Right, double Down)
{
    /// <summary>The offset that carries <paramref name="from"/> onto <paramref name="to"/>.</summary>
    public static OverlayOffset operator -(OverlayPoint to, OverlayPoint from) => new(to.Right - from.Right, to.Down - from.Down);
}
