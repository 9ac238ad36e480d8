/*
 * Joins a stitched view and a per-monitor view of the desktop grid behind one entry point. Both
 * controllers share the mirror cache, desktop grid, configuration, hotkeys and switch callback,
 * and differ only in their grid factory and toggle group. Toggling one view first hides the other,
 * then toggles the requested one; Prewarm, Invalidate and Dispose go to both views, stitched
 * first.
 */
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops.Grid;
using Quaviren.Input.Hotkeys;

namespace Quaviren.Overlay;

/// <summary>
///     The desktop grid's two views together, and the one public entry point for the pair. A host
///     holds one of these and disposes it with the app.
/// </summary>
public sealed class OverlayHub : IDisposable
{
    private readonly OverlayController _stitched;
    private readonly OverlayController _perMonitor;

    internal OverlayHub(GlobalHotkeys globalHotkeys, DesktopMonitorMirrorCache cache, DesktopGrid desktops, IOverlayConfiguration configuration, Action onSwitched)
    {
        // Each view gets its own hotkey toggle group, and the factory passed decides which kind of
        // surface its grid is.
        _stitched = new OverlayController(cache, desktops, configuration, CreateStitchedGrid, globalHotkeys, GlobalHotkeyGroup.StitchedGridToggle, onSwitched);
        _perMonitor = new OverlayController(cache, desktops, configuration, CreatePerMonitorGrid, globalHotkeys, GlobalHotkeyGroup.PerMonitorGridToggle, onSwitched);
    }

    /// <summary>
    /// Both factories share one parameter list so either fits the same controller slot; they differ
    /// only in the surface type they build.
    /// </summary>
    private static IOverlaySurface CreateStitchedGrid(DesktopMonitorMirrorCache cache, Windowing.IWindow host, Geometry.OverlaySpace.RegionStyle style, Geometry.VirtualScreenSpace.VirtualScreen screen, DesktopGrid desktops, Action<Desktops.Desktop> onActivate, Func<Interaction.DesktopDrop, Interaction.PendingDrop> onDrop, Action onDismiss, bool wrap) =>
        new Stitched.Surface(cache, host, style, screen, desktops, onActivate, onDrop, onDismiss, wrap);

    private static IOverlaySurface CreatePerMonitorGrid(DesktopMonitorMirrorCache cache, Windowing.IWindow host, Geometry.OverlaySpace.RegionStyle style, Geometry.VirtualScreenSpace.VirtualScreen screen, DesktopGrid desktops, Action<Desktops.Desktop> onActivate, Func<Interaction.DesktopDrop, Interaction.PendingDrop> onDrop, Action onDismiss, bool wrap) =>
        new Individual.Surface(cache, host, style, screen, desktops, onActivate, onDrop, onDismiss, wrap);

    /// <summary>
    /// True while either view is anywhere from opening to closing, not only when fully open.
    /// </summary>
    public bool AnyVisible => _stitched.IsVisible || _perMonitor.IsVisible;

    public void ToggleStitched() => Toggle(_stitched, _perMonitor);

    public void TogglePerMonitor() => Toggle(_perMonitor, _stitched);

    /// <summary>
    /// The other view is told to hide before this one toggles, so pressing one view's toggle while
    /// the other is up switches views.
    /// </summary>
    private static void Toggle(OverlayController view, OverlayController other)
    {
        other.Hide();
        view.Toggle();
    }

    public void Prewarm()
    {
        _stitched.Prewarm();
        _perMonitor.Prewarm();
    }

    /// <summary>
    ///     Everything cached is bound to a layout that no longer exists.
    /// </summary>
    public void Invalidate()
    {
        // Both views drop their cached windows; the next show or prewarm builds new ones for the
        // current layout.
        _stitched.Invalidate();
        _perMonitor.Invalidate();
    }

    public void Dispose()
    {
        _stitched.Dispose();
        _perMonitor.Dispose();
    }
}
