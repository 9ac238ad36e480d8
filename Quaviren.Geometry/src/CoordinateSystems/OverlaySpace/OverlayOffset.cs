namespace Quaviren.Geometry.CoordinateSystems.OverlaySpace;

/// <summary>
/// A displacement in Overlay space, e.g. how far the pointer has dragged.
/// </summary>
public readonly record struct OverlayOffset(double Right, double Down)
{
    /// <summary>What is left of this offset once <paramref name="other"/> is taken off it.</summary>
    public OverlayOffset Minus(OverlayOffset other) => new(Right - other.Right, Down - other.Down);
}
