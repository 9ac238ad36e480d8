/*
 * Overlay controller for the per-monitor world. It passes every dependency to the shared
 * OverlayController base together with the per-monitor grid toggle hotkey group, and reports its
 * world as per-monitor. When asked for a grid, it builds a PerMonitorGrid for the given host and
 * overlay window, passing itself as the controller along with the dependencies the base exposes.
 */
using Quaviren.Composition;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Events;
using Quaviren.Input;
using Quaviren.Input.Hotkeys;
using Quaviren.Overlay.Composition;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.PerMonitor;
using Quaviren.Settings;
using Quaviren.Telemetry.Analytics;
using Quaviren.WallpaperRendering;
using Quaviren.WindowManagement;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.PerMonitor;

/// <summary>
/// Differs from the stitched controller only in hotkey group, world and grid type.
/// </summary>
internal sealed class PerMonitorOverlayController(
    DesktopMonitorMirrorCache desktopMonitorMirrorCache,
    DesktopGrid desktopGrid,
    IOverlayConfiguration overlayConfiguration,
    GlobalHotkeys globalHotkeys,
    AnalyticsEventBus analyticsEventBus,
    RenderedWallpaperReconciler renderedWallpaperReconciler,
    VirtualScreen virtualScreen,
    ShellSnap shellSnap,
    CompositionContentFactory contentFactory,
    CompositionDevice compositionDevice,
    WallpaperLayer wallpaperLayer,
    PhysicallyHeldModifiers physicallyHeldModifiers,
    EventBus eventBus,
    WindowRegistry windowRegistry,
    IOverlayWindowFactory overlayWindowFactory,
    IUiThread uiThread) : OverlayController(
    desktopMonitorMirrorCache,
    desktopGrid,
    overlayConfiguration,
    globalHotkeys,
    analyticsEventBus,
    GlobalHotkeyGroup.PerMonitorGridToggle,
    renderedWallpaperReconciler,
    virtualScreen,
    shellSnap,
    contentFactory,
    compositionDevice,
    wallpaperLayer,
    physicallyHeldModifiers,
    eventBus,
    windowRegistry,
    overlayWindowFactory,
    uiThread)
{
    internal override OverlayWorld World => OverlayWorld.PerMonitor;

    /// <summary>
    /// Each call builds a new grid; only the host and window come from the caller, and every other
    /// argument is a base-class property.
    /// </summary>
    internal override OverlayGrid CreateGrid(OverlayHostWindow host, IOverlayWindow window)
    {
        return new PerMonitorGrid(
            this,
            DesktopMonitorMirrorCache,
            DesktopGrid,
            OverlayConfiguration,
            VirtualScreen,
            host,
            window,
            ShellSnap,
            ContentFactory,
            CompositionDevice,
            WallpaperLayer,
            PhysicallyHeldModifiers,
            EventBus,
            WindowRegistry,
            UiThread);
    }
}
