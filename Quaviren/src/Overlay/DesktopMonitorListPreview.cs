/*
 * Shows one desktop's slice of a monitor inside an overlay cell and maps between overlay points
 * and real screen coordinates for hit-testing and dragging. PlaceIn stores the cell and derives
 * the Placement, and every mapping method reads that Placement, so those methods only give
 * meaningful results after a PlaceIn call. All drawing is handed to the owned visual: refreshes
 * push taskbars, wallpaper, badge and window lists to it, and the ride methods make it show a
 * chosen set of windows for the length of a pan. While a ride is active, UpdateDisplayedWindows
 * leaves the visual's window list alone.
 */
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.Managed;
using Compze.Internals.Logging;
using Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Overlay.Composition;
using Quaviren.Overlay.Composition.Chrome;
using Quaviren.Settings.Animations;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaviren.Overlay;

// Composition state plus overlay placement and the window hit-testing and mapping the screen grid asks of it. The sizing-time placement and source rectangle is input; the preview never reads the settings it controls.
public abstract class DesktopMonitorListPreview : ISettlingPreview, IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<DesktopMonitorListPreview>();
    /// <summary>
    /// The visual is owned here, since Dispose disposes it, and every drawing call in this class
    /// goes through it.
    /// </summary>
    private readonly DesktopMonitorListPreviewVisual _visual;
    public Desktop Desktop { get; }
    public ScreenRect MirroredRegion { get; }
    /// <summary>
    /// Written only by ApplyPlacement, so it holds the type's default value until PlaceIn has run
    /// once.
    /// </summary>
    public Placement Placement { get; private set; }
    /// <summary>
    /// The whole cell as given, not inset; ContentBounds is instead the mirrored region mapped
    /// through Placement, so it lies inside the inset area.
    /// </summary>
    public OverlayRect Bounds { get; private set; }
    public OverlayRect ContentBounds => Placement.ToOverlay(MirroredRegion);

    protected DesktopMonitorListPreview(
        DesktopMonitorListPreviewVisual visual,
        Desktop desktop,
        ScreenRect mirroredRegion)
    {
        _visual = visual;
        Desktop = desktop;
        MirroredRegion = mirroredRegion;
    }

    public DesktopMonitorListPreviewVisual Visual => _visual;

    public void Attach(ThirdPartyLiveWallpaper liveWallpaper) => _visual.Attach(liveWallpaper);

    public void Detach() => _visual.Detach();

    public void PlaceIn(OverlayRect cell)
    {
        Bounds = cell;
        ApplyPlacement(cell);
    }

    public ScreenPoint ScreenPointAt(OverlayPoint at)
    {
        // Clamping keeps the result inside the mirrored region, so a point on the frame's outline
        // or margin still maps to a screen point within the region.
        return MirroredRegion.ClampInterior(Placement.ToScreen(at));
    }

    public ManagedWindow? WindowAt(OverlayPoint at)
    {
        ScreenPoint s = Placement.ToScreen(at);
        // The first window in Desktop.Windows() order whose bounds hold the point wins, so which
        // of several overlapping windows is picked depends on that order; a point over no window
        // yields null.
        return Desktop.Windows().FirstOrDefault(w => w.Bounds.Contains(s));
    }

    public OverlayRect OverlayRectOf(ManagedWindow window) => Placement.ToOverlay(window.Bounds);

    public MirroredRegionOffset ToMirroredRegionOffset(OverlayOffset delta) => Placement.ToMirroredRegionOffset(delta);

    /// <summary>
    /// The converted delta goes to SetWindowsOffset as it is; nothing here adds it to earlier
    /// calls.
    /// </summary>
    public void DragWindowsBy(OverlayOffset delta) => _visual.SetWindowsOffset(ToMirroredRegionOffset(delta));

    public void LiftForDrag() => _visual.LiftForDrag();

    public void AnimateWindowsToRest(
        MirroredRegionOffset from,
        MirroredRegionOffset rest,
        AnimationStyle style) => _visual.AnimateWindows(from, rest, style);

    /// <summary>
    /// Only zeroes the offset, unlike ResetWindows, which also rests the windows and re-reads the
    /// desktop's window list.
    /// </summary>
    public void DropSettleOffset() => _visual.SetWindowsOffset(new MirroredRegionOffset(0, 0));

    public void ResetWindows()
    {
        // Zeroes the drag offset first so the windows rest and are re-shown at their unshifted
        // place.
        _visual.SetWindowsOffset(new MirroredRegionOffset(0, 0));
        _visual.RestWindowsUnderFrame();
        RefreshWindowMirror();
    }

    public void Refresh(ThirdPartyLiveWallpaper liveWallpaper)
    {
        RefreshAllButWindowMirror(liveWallpaper);
        RefreshWindowMirror();
    }

    //refresh background elements before the pan. windows are refreshed after pan
    public void RefreshAllButWindowMirror(ThirdPartyLiveWallpaper liveWallpaper)
    {
        _visual.RefreshTaskbarsAndLiveWallpaper(liveWallpaper);
        _visual.SetBadge(Desktop.Label.Caption);
    }

    private void RefreshWindowMirror() => _visual.Show(WindowsOnThisDesktopMonitor());

    // Reorder the displayed desktop's windows.
    internal void UpdateDisplayedWindows()
    {
        // While riding, the visual shows the ride's own window sets, and re-showing the desktop's
        // list here would replace them.
        if (IsRiding) return;
        RefreshWindowMirror();
    }

    public bool IsRiding => _visual.IsRiding;

    public void BeginRide(IReadOnlyList<ManagedWindow> riding)
    {
        // Splits the desktop's windows by membership in riding; for example, 5 windows on the
        // desktop with 2 riding gives staying=3.
        List<ManagedWindow> staying = Desktop.Windows().Where<ManagedWindow>(window => !riding.Contains(window)).ToList();
        Log.Info($"ride desktop {Desktop.Index} current={Desktop.IsCurrent}: riding={riding.Count} staying={staying.Count}");
        // Zero offset and no read-from rectangle: the riding windows start at rest with no other
        // source region.
        _visual.BeginRide(riding, staying, new MirroredRegionOffset(0, 0), null);
    }

    /// <summary>
    /// Forwards to the visual with appearAt placed before readFrom, the reverse of this method's
    /// own parameter order.
    /// </summary>
    public void BeginRide(
        IReadOnlyList<ManagedWindow> receives,
        IReadOnlyList<ManagedWindow> keep,
        ScreenRect readFrom,
        MirroredRegionOffset appearAt)
        => _visual.BeginRide(receives, keep, appearAt, readFrom);

    public void ReleaseGivenWindows(IReadOnlyList<ManagedWindow> keep)
    {
        // Ends an active ride first, then rests the windows and shows only keep rather than the
        // desktop's full list.
        if (IsRiding) EndRide();
        _visual.RestWindowsUnderFrame();
        _visual.Show(keep);
    }

    public void EndRide() => _visual.EndRide();

    /// <summary>The pan finished on a different desktop: the preview resumes its own.</summary>
    public void CancelRide()
    {
        _visual.EndRide();
        ResetWindows();
        _visual.Show(WindowsOnThisDesktopMonitor());
    }

    public void EndRideIntoMirror()
    {
        // The desktop's own windows are shown before being rested under the frame, the reverse of
        // the order ReleaseGivenWindows uses.
        _visual.EndRide();
        _visual.Show(WindowsOnThisDesktopMonitor());
        _visual.RestWindowsUnderFrame();
    }

    public void Dispose() => _visual.Dispose();

    // Every window on this desktop, overlapping or not.
    private IReadOnlyList<RegistryWindow> WindowsOnThisDesktopMonitor() => Desktop.Windows();

    private void ApplyPlacement(OverlayRect cell)
    {
        // Inset by the frame's outline room (3) on each side, so a cell whose width is W leaves W - 6
        // of width for the preview content.
        Placement = Placement.Fill(MirroredRegion, cell.Inset(PreviewFrame.OutlineRoom));
        // The visual gets the same Placement that the hit-testing methods use, so what is drawn
        // and what is hit share one mapping.
        _visual.SetPlacement(Placement);
    }
}
