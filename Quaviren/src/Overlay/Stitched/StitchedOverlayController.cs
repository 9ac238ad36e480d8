/*
 * Overlay controller for the stitched world. It passes every dependency to the shared
 * OverlayController base together with the stitched grid toggle hotkey group, and reports its
 * world as stitched. When asked for a grid, it builds a StitchedGrid for the given host and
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
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Input;
using Quaviren.Input.Hotkeys;
using Quaviren.Overlay.Composition;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.Stitched;
using Quaviren.Settings;
using Quaviren.Telemetry.Analytics;
using Quaviren.WallpaperRendering;
using Quaviren.WindowManagement;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Stitched;

/// <summary>
/// Differs from the per-monitor controller only in hotkey group, world and grid type.
/// </summary>
internal sealed class StitchedOverlayController(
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
    GlobalHotkeyGroup.StitchedGridToggle,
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
    internal override OverlayWorld World => OverlayWorld.Stitched;

    /// <summary>
    /// Each call builds a new grid; only the host and window come from the caller, and every other
    /// argument is a base-class property.
    /// </summary>
    internal override OverlayGrid CreateGrid(OverlayHostWindow host, IOverlayWindow window)
    {
        return new StitchedGrid(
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
