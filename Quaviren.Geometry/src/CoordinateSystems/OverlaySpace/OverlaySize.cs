namespace Quaviren.Geometry.CoordinateSystems.OverlaySpace;

/// <summary>
/// Width × height pair in Overlay space. Non-negative by convention; the type doesn't enforce it,
/// since intermediate arithmetic (e.g. ScreenRect edges in Overlay units) sometimes produces slop
/// that a downstream clamp catches.
/// </summary>
public readonly record struct OverlaySize(double Width, double Height);
