namespace Quaviren.Overlay.Composition.Zoom;

/// <summary>
/// A slice of an animation's clock, as fractions of its duration: 0 is its start, 1 its end.
/// </summary>
internal readonly record struct ClockFractionWindow(double Start, double End);
