/*
 * Works out which snap zone a managed window occupies. The window's minimized, maximized and
 * arranged flags decide first; only an arranged window has its frame compared, edge by edge, with
 * the work area of the monitor holding it. The resulting four-flag docking pattern selects a zone.
 * VerificationZone maps the third-width zones onto the zone this detection reports for those
 * shapes.
 */
namespace Quaviren.WindowManagement.Snapping;

using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.Core.Windows.Registry.Managed;

internal static class SnapZoneDetection
{
    private const double EdgeDockTolerance = 4;
    extension(IManagedWindow @this)
    {
        internal SnapZone? CurrentSnapZone
        {
            get
            {
                // The order sets precedence: a minimized window reports Minimized even if it is
                // also flagged maximized.
                if(@this.IsMinimized) return SnapZone.Minimized;
                if(@this.IsMaximized) return SnapZone.Maximized;
                if(!@this.IsArranged) return SnapZone.Unsnapped;
                
                return ArrangedZoneOf(@this.FrameBounds);
            }
        }  
    }
    extension(SnapZone @this)
    {
        // Each third docks on the same edges as the zone it maps to: a left third touches left,
        // top and bottom, just as LeftEdge does.
        public SnapZone VerificationZone =>
            @this switch
            {
                SnapZone.LeftEdgeThird => SnapZone.LeftEdge,
                SnapZone.RightEdgeThird => SnapZone.RightEdge,
                SnapZone.CenterColumnThird => SnapZone.VerticallyMaximized,
                _ => @this
            };
    }
    static SnapZone? ArrangedZoneOf(ScreenRect frame)
    {
        var monitor = VirtualScreen.Current.MonitorOf(frame);
        var workArea = monitor.WorkArea;
        
        var dockedLeft = DockedOn(frame.Left, workArea.Left);
        var dockedTop = DockedOn(frame.Top, workArea.Top);
        var dockedRight = DockedOn(frame.Right, workArea.Right);
        var dockedBottom = DockedOn(frame.Bottom, workArea.Bottom);

        // Tuple order is (left, top, right, bottom). A frame docked on all four edges, or on only
        // left and right, matches no arm and yields null.
        return (dockedLeft, dockedTop, dockedRight, dockedBottom) switch
        {
            (true, true, false, true) => SnapZone.LeftEdge,
            (true, true, false, false) => SnapZone.TopLeft,
            (true, true, true, false) => SnapZone.TopEdge,
            (true, false, true, true) => SnapZone.BottomEdge,
            (true, false, false, true) => SnapZone.BottomLeft,
            (false, true, true, true) => SnapZone.RightEdge,
            (false, true, true, false) => SnapZone.TopRight,
            (false, true, false, true) => SnapZone.VerticallyMaximized,
            (false, false, true, true) => SnapZone.BottomRight,
            _ => null
        };
    }
    /// <summary>
    /// Example: a frame left of 3 against a work-area left of 0 differs by 3, within the tolerance
    /// of 4, so it counts as docked.
    /// </summary>
    private static bool DockedOn(double frameEdge, double workAreaEdge) => Math.Abs(frameEdge - workAreaEdge) <= EdgeDockTolerance;
}
