namespace Quaviren.Geometry.CoordinateSystems.OverlaySpace;

/// <summary>
/// A displacement in Overlay space, e.g. how far the pointer has dragged.
/// </summary>
public readonly record struct OverlayOffset(double Right, double Down);
