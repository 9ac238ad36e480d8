using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

/// <summary>
/// A rectangle on (or possibly off) the virtual desktop.
/// </summary>
public readonly record struct ScreenRect(ScreenPoint TopLeft, ScreenSize Size)
{
    public double Left   => TopLeft.Right;
    public double Top    => TopLeft.Down;
    public double Width  => Size.Width;
    public double Height => Size.Height;

    /// <summary>
    /// Exclusive edge: this is the first position past the rect, not its last one.
    /// </summary>
    public double Right  => Left + Width;

    public double Bottom => Top  + Height;

    /// <summary>
    /// Half-open: the left and top edges are inside and the right and bottom edges are not. A
    /// 10-wide rect at 0 holds x from 0 up to but not including 10, and a zero-size rect holds no
    /// point.
    /// </summary>
    public bool Contains(ScreenPoint p) => p.Right >= Left && p.Right < Right && p.Down >= Top && p.Down < Bottom;

    public static ScreenRect From(RECT rect) => new(new ScreenPoint(rect.Left, rect.Top), new ScreenSize(rect.Width, rect.Height));

    /// <summary>
    /// Edges are not reordered first, so FromEdges(10, 0, 4, 5) gives a width of -6.
    /// </summary>
    public static ScreenRect FromEdges(double left, double top, double right, double bottom) => new(new ScreenPoint(left, top), new ScreenSize(right - left, bottom - top));

    /// <summary>
    /// True when this rect covers <paramref name="other"/> on every edge, within <paramref name="tolerance"/>.
    /// </summary>
    public bool Covers(ScreenRect other, double tolerance) => Left <= other.Left + tolerance && Top  <= other.Top + tolerance && Right  >= other.Right - tolerance && Bottom >= other.Bottom - tolerance;

    public ScreenRect TranslatedBy(ScreenOffset o) => this with { TopLeft = TopLeft + o };

    /// <summary>
    /// The area of overlap between this rect and another; zero when they don't touch.
    /// </summary>
    public double IntersectionArea(ScreenRect other) {
        // Each axis is clamped to zero on its own. Otherwise two rects apart on both axes would
        // multiply two negative overlaps into a positive area.
        double overlapX = Math.Max(0, Math.Min(Right, other.Right) - Math.Max(Left, other.Left));
        double overlapY = Math.Max(0, Math.Min(Bottom, other.Bottom) - Math.Max(Top, other.Top));
        return overlapX * overlapY;
    }

    /// <summary>
    /// The rectangle's center.
    /// </summary>
    public ScreenPoint Center => new(Left + Width / 2, Top + Height / 2);

    /// <summary>
    /// Squared Euclidean distance from <paramref name="p"/> to the closest point of this rectangle (zero when the
    /// point is inside it).
    /// </summary>
    public double SquaredDistanceTo(ScreenPoint p) {
        // With a non-negative width, at most one term is positive. A point between the edges gets
        // 0 on that axis.
        double dx = Math.Max(Math.Max(Left - p.Right, p.Right - Right), 0);
        double dy = Math.Max(Math.Max(Top - p.Down, p.Down - Bottom), 0);
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// The point inside this rectangle (Right and Bottom edges exclusive) nearest to <paramref name="p"/>.
    /// </summary>
    public ScreenPoint ClampInterior(ScreenPoint p) => new(Math.Clamp(p.Right, Left, Math.Max(Left, Right - 1)), Math.Clamp(p.Down, Top, Math.Max(Top, Bottom - 1)));

    /// <summary>
    /// This rect translated — without resizing — so that it lies inside <paramref name="container"/>, all corners
    /// included, when `container` is larger than it; aligned to the container's left or top edge on the matching
    /// axis when it isn't.
    /// </summary>
    public ScreenRect ClampWithin(ScreenRect container) => this with {
        TopLeft = new ScreenPoint(
            Math.Clamp(Left, container.Left, Math.Max(container.Left, container.Right  - Width)),
            Math.Clamp(Top,  container.Top,  Math.Max(container.Top,  container.Bottom - Height)))
    };

    /// <summary>
    /// The part of this rectangle that <paramref name="unitRegion"/> &ndash; a rectangle in unit coordinates,
    /// where (0, 0) and (1, 1) are this rectangle's corners &ndash; describes. No validity check: a region outside
    /// the unit square yields an equally usable rectangle wherever it lands.
    /// </summary>
    public ScreenRect SubRect(ScreenRect unitRegion) => new(
        new ScreenPoint(Left + unitRegion.Left * Width, Top + unitRegion.Top * Height),
        new ScreenSize (unitRegion.Width       * Width, unitRegion.Height * Height));
}
