using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.WindowManagement.Snapping;

namespace Quaviren.WindowManagement.Snapping;

/// <summary>
///     How a click chooses its snap: the part of the work area the window is unstacked into, named in even thirds along
///     each axis rather than by where the cursor happened to sit in the window.
/// </summary>
/// <remarks>
///     The middle band covers the work area's whole extent, so a grab in the middle, on either axis, picks the whole
///     of that axis. A corner picks a half across both axes, and an edge-middle a half across one axis and the whole
///     of the other.
/// </remarks>
internal readonly record struct ClickSnap(HorizontalBand Horizontal, VerticalBand Vertical)
{
    /// <summary>
    ///     The band a click landed in on each axis, read off how far along the window it was taken: below the first
    ///     third, above the second, and the middle third otherwise.
    /// </summary>
    public static ClickSnap For(ScreenRect window, ScreenPoint click)
    {
        // Each fraction is the click's offset from the window's top-left corner over the window's
        // size on that axis. A fraction of exactly 1/3 or 2/3 counts as the middle band. A click
        // outside the window gives a fraction below 0 or above 1, which still lands in an outer
        // band.
        return new ClickSnap(BandAcross((click.X - window.Left) / window.Width),
                             BandDown((click.Y - window.Top) / window.Height));
    }

    /// The region of <paramref name="workArea" /> this click picks, each axis its band: the full extent the middle
    /// band names, or the matching half where the band is a half, so a corner picks that quarter and an edge-middle
    /// the whole across one axis with the other's half.
    public ScreenRect TargetIn(ScreenRect workArea)
    {
        // Each half takes half the width, so a 1920-wide work area at left 0 puts the right half
        // at 960 with width 960. The middle band keeps the full width.
        var (left, width) = Horizontal switch
        {
            HorizontalBand.Left => (workArea.Left, workArea.Width / 2),
            HorizontalBand.Right => (workArea.Left + workArea.Width / 2, workArea.Width / 2),
            _ => (workArea.Left, workArea.Width)
        };
        // The vertical axis works the same way: a 1080-high area starting at top 0 gives a bottom
        // half at 540, height 540.
        var (top, height) = Vertical switch
        {
            VerticalBand.Top => (workArea.Top, workArea.Height / 2),
            VerticalBand.Bottom => (workArea.Top + workArea.Height / 2, workArea.Height / 2),
            _ => (workArea.Top, workArea.Height)
        };

        return new ScreenRect(left, top, width, height);
    }

    /// The work area as the unit rect every stage picks out of: <see cref="TargetIn" /> handed the unit rect, so
    /// these edges are ratios of the work area the pick is later measured by.
    public ScreenRect UnitRegion => TargetIn(new ScreenRect(0, 0, 1, 1));

    /// A click in the middle band on both axes, which picks the whole work area.
    public bool FillsWorkArea => Horizontal is HorizontalBand.Full && Vertical is VerticalBand.Full;

    /// Left, right, or the middle band of an axis's work area.
    private static HorizontalBand BandAcross(double fraction) =>
        fraction < 1.0 / 3 ? HorizontalBand.Left : fraction > 2.0 / 3 ? HorizontalBand.Right : HorizontalBand.Full;

    /// Top, bottom, or the middle band of an axis's work area.
    private static VerticalBand BandDown(double fraction) =>
        fraction < 1.0 / 3 ? VerticalBand.Top : fraction > 2.0 / 3 ? VerticalBand.Bottom : VerticalBand.Full;
}
