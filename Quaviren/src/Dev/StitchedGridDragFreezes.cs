/*
 * Holds a StitchedGrid in mid-gesture states for the harness. Each override picks a preview
 * through BusiestPreview, logs what the frame will show, then drives the surface's DragAffordances
 * directly. The panel and window drags call BeginDrag and then DragMove by RideOffset with no
 * target, so the drag stays open. The settle-drop skips BeginDrag and calls SettleDrop between two
 * different previews.
 */
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Overlay;
using Quaviren.Overlay.Interaction.MouseBased.DragActions;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.PerMonitor;
using Quaviren.Overlay.Stitched;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Dev;

/// <summary>
/// The <see cref="Quaviren.Overlay.Stitched.StitchedGrid"/> behind its drag harness: per-monitor
/// panel drags, single-window drags, and a settle-drop that showcases the delightful behaviour —
/// the arriving window eases free into its spot while everything else the wave carries stays at
/// rest.
/// </summary>
internal sealed class StitchedGridDragFreezes : DragFreezes
{
    private readonly StitchedGrid _surface;

    public StitchedGridDragFreezes(StitchedGrid surface) => _surface = surface;

    public override void FreezeMidPanelDrag()
    {
        var previews = BusiestPreview(minimumWindows: 1);
        // Grabs the monitor that carries the most of this desktop's windows; OrderByDescending
        // keeps list order on ties, so the earliest such monitor wins.
        var grabbed = _surface.VirtualScreen.Monitors.OrderByDescending(it => previews.Desktop.WindowsOn(it).Count).First();
        var grabAt = previews.Placement.ToOverlay(grabbed.Bounds).Center;
        HarnessLog.Log($"panel-drag (stitched): desktop {previews.Desktop.Index}, " +
            $"{previews.Desktop.Windows().Count} windows, {previews.Desktop.WindowsOn(grabbed).Count} riding on " +
            $"monitor {grabbed.Bounds.TopLeft}");
        _surface.DragAffordances.BeginDrag(previews, new DesktopMonitorDragUnit(), grabAt);
        _surface.DragAffordances.DragMove(previews, RideOffset, target: null);
    }

    public override void FreezeMidWindowDrag()
    {
        var previews = BusiestPreview(minimumWindows: 1);
        var grabbed = previews.Desktop.Windows()[0];
        HarnessLog.Log($"window-drag (stitched): desktop {previews.Desktop.Index}, " +
            $"riding window '{grabbed.Title}'");
        // The drag unit is the grabbed window's owner group, and the grab point is the centre of
        // its overlay rectangle.
        _surface.DragAffordances.BeginDrag(previews, new SingleWindowDragUnit(previews.Desktop.OwnerGroupOf(grabbed)), previews.OverlayRectOf(grabbed).Center);
        _surface.DragAffordances.DragMove(previews, RideOffset, target: null);
    }

    public override void FreezeMidSettleDrop()
    {
        var target = BusiestPreview(minimumWindows: 2);
        // Any preview other than the target serves as the source, so the drop crosses desktops.
        var source = _surface.Previews.First(it => it != target);
        var arrivingWindow = target.Desktop.Windows()[0];
        HarnessLog.Log($"settle-drop (stitched): target desktop {target.Desktop.Index} " +
            $"({target.Desktop.Windows().Count} windows), arriving '{arrivingWindow.Title}' eases in; the rest stay at rest");
        // The first target window is the only arrival, and the empty move delegate relocates
        // nothing.
        _surface.DragAffordances.SettleDrop(
            source, target,
            outcome: new DropOutcome(new DropArrivals([arrivingWindow], default), DropArrivals.None), releaseDelta: DragFreezes.SettleReleaseDelta(source.Bounds, target.Bounds),
            move: () => { });
    }

    /// <summary>
    /// Prefers the current desktop when it has at least minimumWindows windows, otherwise takes the
    /// preview with the most windows. For example, with minimum 2, a current desktop holding 1 and
    /// others holding 3 and 5, it picks the 5.
    /// </summary>
    private DesktopMonitorListPreview BusiestPreview(int minimumWindows) =>
        _surface.Previews.FirstOrDefault(it => it.Desktop.IsCurrent && it.Desktop.Windows().Count >= minimumWindows)
            ?? _surface.Previews.OrderByDescending(it => it.Desktop.Windows().Count).First();
}
