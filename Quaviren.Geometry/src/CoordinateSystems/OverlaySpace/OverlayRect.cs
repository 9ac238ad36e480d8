using System;

namespace Quaviren.Geometry.CoordinateSystems.OverlaySpace;

/// <summary>
/// Axis-aligned rectangle in Overlay space.
/// </summary>
public readonly record struct OverlayRect(OverlayPoint TopLeft, OverlaySize Size)
{
    /// <summary>
    /// The point's Right and Down fields are distances rightward and downward from the origin, so
    /// the left edge reads TopLeft.Right and the top edge TopLeft.Down.
    /// </summary>
    public double Left => TopLeft.Right;
    public double Top => TopLeft.Down;
    public double Width => Size.Width;
    public double Height => Size.Height;
    /// <summary>
    /// Left 10, Width 30 gives Right 40, which Contains excludes; a negative Width puts Right
    /// before Left, so Contains matches nothing.
    /// </summary>
    public double Right => Left + Width;
    public double Bottom => Top + Height;

    /// <summary>True if the point lies within the rect (left and top edges inclusive, right and bottom edges exclusive).</summary>
    public bool Contains(OverlayPoint p) =>
        p.Right >= Left && p.Right < Right
        && p.Down >= Top && p.Down < Bottom;

    /// <summary>Geometric center.</summary>
    public OverlayPoint Center => new(
        Left + Width / 2.0,
        Top + Height / 2.0);

    /// <summary>Rect inset by <paramref name="margin"/> on all sides.</summary>
    public OverlayRect Inset(double margin) => new(
        new OverlayPoint(Left + margin, Top + margin),
        new OverlaySize(Math.Max(0, Width - 2 * margin), Math.Max(0, Height - 2 * margin)));
}
