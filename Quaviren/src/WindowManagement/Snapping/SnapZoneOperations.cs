/*
 * Turns a snap zone into a screen rectangle. Every zone except VerticallyMaximized is a unit
 * rectangle, with coordinates as fractions from 0 to 1, placed within the work area. Unsnapped,
 * Minimized and undefined enum values have no region and throw.
 */
namespace Quaviren.WindowManagement.Snapping;

using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

internal static class SnapZoneOperations
{
    extension(SnapZone @this)
    {
        public ScreenRect TargetIn(ScreenRect workArea, ScreenRect windowBounds)
        {
            // This zone keeps the window's own left edge and width and stretches only its height
            // to the work area. The centred band from UnitRegion is therefore never used here.
            if(@this == SnapZone.VerticallyMaximized)
                return new ScreenRect(new ScreenPoint(windowBounds.Left, workArea.Top), new ScreenSize(windowBounds.Width, workArea.Height));

            return workArea.SubRect(@this.UnitRegion);
        }
        // Example: CenterColumnThird spans fractions 1/3 to 2/3 horizontally and the full height.
        public ScreenRect UnitRegion => @this switch
        {
            SnapZone.Maximized => ScreenRect.FromEdges(0, 0, 1, 1),
            SnapZone.VerticallyMaximized => CentredFullHeightBand,

            SnapZone.LeftEdge => ScreenRect.FromEdges(0, 0, 0.5, 1),
            SnapZone.RightEdge => ScreenRect.FromEdges(0.5, 0, 1, 1),
            SnapZone.TopEdge => ScreenRect.FromEdges(0, 0, 1, 0.5),
            SnapZone.BottomEdge => ScreenRect.FromEdges(0, 0.5, 1, 1),

            SnapZone.TopLeft => ScreenRect.FromEdges(0, 0, 0.5, 0.5),
            SnapZone.TopRight => ScreenRect.FromEdges(0.5, 0, 1, 0.5),
            SnapZone.BottomLeft => ScreenRect.FromEdges(0, 0.5, 0.5, 1),
            SnapZone.BottomRight => ScreenRect.FromEdges(0.5, 0.5, 1, 1),

            SnapZone.LeftEdgeThird => ScreenRect.FromEdges(0, 0, 1.0/3, 1),
            SnapZone.CenterColumnThird => ScreenRect.FromEdges(1.0/3, 0, 2.0/3, 1),
            SnapZone.RightEdgeThird => ScreenRect.FromEdges(2.0/3, 0, 1, 1),

            SnapZone.Unsnapped or SnapZone.Minimized =>
                throw new ArgumentOutOfRangeException(nameof(@this), @this,
                    $"{@this} stands for no screen region"),

            _ => throw new ArgumentOutOfRangeException(nameof(@this), @this, "not a SnapZone value")
        };
    }
    /// <summary>
    /// This band runs from 0.2 to 0.8 of the width.
    /// </summary>
    private static readonly ScreenRect CentredFullHeightBand =
        new(new ScreenPoint(0.2, 0), new ScreenSize(0.6, 1));
}
