/*
 * Coordinates the stitched and the per-monitor overlay controllers: toggling either one first
 * conceals the other, and prewarming or invalidating reaches both. It listens for background and
 * foreign wallpaper painter changes and invalidates both overlays on either. Shutdown removes
 * those handlers, and Dispose then disposes both controllers.
 */
using Quaviren.Core.Threading;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Overlay.PerMonitor;
using Quaviren.Overlay.Stitched;

namespace Quaviren.Overlay;

public sealed class OverlaysControllerHub : IDisposable
{
    private readonly OverlayController _stitchedGridController;
    private readonly OverlayController _perMonitorGridController;
    private readonly DesktopGrid _desktopGrid;
    private readonly WallpaperLayer _wallpaperLayer;
    private readonly IUiThread _uiThread;
    private bool _shuttingDown;

    internal OverlaysControllerHub(
        StitchedOverlayController stitchedGridController,
        PerMonitorOverlayController perMonitorGridController,
        DesktopGrid desktopGrid,
        WallpaperLayer wallpaperLayer,
        IUiThread uiThread)
    {
        _uiThread = uiThread;
        _stitchedGridController = stitchedGridController;
        _perMonitorGridController = perMonitorGridController;
        _desktopGrid = desktopGrid;
        _wallpaperLayer = wallpaperLayer;

        desktopGrid.MachineBackgroundChanged += OnMachineBackgroundChanged;
        wallpaperLayer.ForeignPainterChanged += OnForeignWallpaperPainterChanged;
    }

    /// <summary>
    /// True when either controller reports itself visible.
    /// </summary>
    public bool IsAnyGridVisible => _stitchedGridController.IsVisible || _perMonitorGridController.IsVisible;

    public void ToggleStitched()
    {
        // The per-monitor overlay is concealed before the stitched one toggles, so a toggle never
        // leaves both showing.
        _perMonitorGridController.Conceal();
        _stitchedGridController.Toggle();
    }

    public void TogglePerMonitor()
    {
        // Same order as ToggleStitched, with the roles swapped.
        _stitchedGridController.Conceal();
        _perMonitorGridController.Toggle();
    }

    public void Prewarm()
    {
        _stitchedGridController.Prewarm();
        _perMonitorGridController.Prewarm();
    }

    public void Invalidate()
    {
        _stitchedGridController.Invalidate();
        _perMonitorGridController.Invalidate();
    }

    // Rebuilt overlays would otherwise fade in behind stale cached wallpaper snapshots.
    private void OnMachineBackgroundChanged()
    {
        // The invalidation is posted to the UI thread, and the shutdown flag is checked when the
        // post runs, since Shutdown may happen between posting and running.
        _uiThread.Post(() =>
        {
            if (_shuttingDown) return;
            DiscardOverlayBuiltForOldBackground();
        });
    }

    private void OnForeignWallpaperPainterChanged()
    {
        // Unlike the machine background change, this is handled at once on the thread that raised
        // the event.
        if (_shuttingDown) return;
        DiscardOverlayBuiltForOldBackground();
    }

    private void DiscardOverlayBuiltForOldBackground()
    {
        Invalidate();
    }

    public void Shutdown()
    {
        // Repeated calls return here, so the handlers are removed once only.
        if (_shuttingDown) return;
        _shuttingDown = true;

        _desktopGrid.MachineBackgroundChanged -= OnMachineBackgroundChanged;
        _wallpaperLayer.ForeignPainterChanged -= OnForeignWallpaperPainterChanged;
    }

    public void Dispose()
    {
        // Shutdown runs first so neither handler can invalidate a controller that is being
        // disposed.
        Shutdown();
        _stitchedGridController.Dispose();
        _perMonitorGridController.Dispose();
    }
}
