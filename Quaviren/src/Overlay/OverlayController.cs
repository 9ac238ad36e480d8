using Compze.Internals.Logging;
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
using Quaviren.Overlay.Interaction.MouseBased.DragActions;
using Quaviren.Settings;
using Quaviren.Telemetry.Analytics;
using Quaviren.Telemetry.Analytics.Events.Implementation;
using Quaviren.WallpaperRendering;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay;

/// <summary>
///     One view of the desktop grid: shows and dismisses it, switches desktops when one is
///     activated and carries out drops between desktops. The stitched and per-monitor controllers
///     differ only in their world, their toggle group and the grid they build.
/// </summary>
internal abstract class OverlayController : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<OverlayController>();
    private static readonly ILevelLogger InfoLog = Log.Info();
    private readonly GlobalHotkeys _globalHotkeys;
    private readonly GlobalHotkeyGroup _toggleGroup;
    private readonly AnalyticsEventBus _analyticsEventBus;
    private readonly RenderedWallpaperReconciler _wallpaperReconciler;
    private readonly IOverlayWindowFactory _overlayWindowFactory;
    private IDisposable? _globalHotkeySuppression;
    private IOverlayWindow? _window;
    private OverlayPhase _phase = OverlayPhase.Hidden;

    protected OverlayController(
        DesktopMonitorMirrorCache desktopMonitorMirrorCache,
        DesktopGrid desktopGrid,
        IOverlayConfiguration overlayConfiguration,
        GlobalHotkeys globalHotkeys,
        AnalyticsEventBus analyticsEventBus,
        GlobalHotkeyGroup toggleGroup,
        RenderedWallpaperReconciler wallpaperReconciler,
        VirtualScreen virtualScreen,
        ShellSnap shellSnap,
        CompositionContentFactory contentFactory,
        CompositionDevice compositionDevice,
        WallpaperLayer wallpaperLayer,
        PhysicallyHeldModifiers physicallyHeldModifiers,
        EventBus eventBus,
        WindowRegistry windowRegistry,
        IOverlayWindowFactory overlayWindowFactory,
        IUiThread uiThread)
    {
        DesktopMonitorMirrorCache = desktopMonitorMirrorCache;
        DesktopGrid = desktopGrid;
        OverlayConfiguration = overlayConfiguration;
        _globalHotkeys = globalHotkeys;
        _analyticsEventBus = analyticsEventBus;
        _toggleGroup = toggleGroup;
        _wallpaperReconciler = wallpaperReconciler;
        VirtualScreen = virtualScreen;
        ShellSnap = shellSnap;
        ContentFactory = contentFactory;
        CompositionDevice = compositionDevice;
        WallpaperLayer = wallpaperLayer;
        PhysicallyHeldModifiers = physicallyHeldModifiers;
        EventBus = eventBus;
        WindowRegistry = windowRegistry;
        _overlayWindowFactory = overlayWindowFactory;
        UiThread = uiThread;
    }

    protected DesktopMonitorMirrorCache DesktopMonitorMirrorCache { get; }
    protected DesktopGrid DesktopGrid { get; }
    protected IOverlayConfiguration OverlayConfiguration { get; }
    protected VirtualScreen VirtualScreen { get; }
    protected ShellSnap ShellSnap { get; }
    protected CompositionContentFactory ContentFactory { get; }
    protected CompositionDevice CompositionDevice { get; }
    protected WallpaperLayer WallpaperLayer { get; }
    protected PhysicallyHeldModifiers PhysicallyHeldModifiers { get; }
    protected EventBus EventBus { get; }
    protected WindowRegistry WindowRegistry { get; }
    protected IUiThread UiThread { get; }

    /// <summary>Whether the grid spans the virtual screen as one or shows each monitor apart.</summary>
    internal abstract OverlayWorld World { get; }

    /// <summary>The grid this controller shows, built once its window's host exists.</summary>
    internal abstract OverlayGrid CreateGrid(OverlayHostWindow host, IOverlayWindow window);

    /// <summary>True from the moment the grid starts opening until it has finished closing.</summary>
    public bool IsVisible => _phase != OverlayPhase.Hidden;

    /// <summary>True once the grid has finished opening, until it starts closing.</summary>
    internal bool IsOpen => _phase == OverlayPhase.Open;

    /// <summary>The overlay's window, once <see cref="Prewarm"/> has built it.</summary>
    internal IOverlayWindow? Window => _window;

    public void Toggle()
    {
        switch (_phase)
        {
            case OverlayPhase.Hidden:
                Show();
                break;
            case OverlayPhase.Open:
                Dismiss();
                break;
            // A toggle during the open zoom turns it around from where it is.
            case OverlayPhase.Opening:
                _phase = OverlayPhase.Closing;
                _analyticsEventBus.Publish(new AnalyticsEvent.Overlay.CloseAnimationStarted());
                if (_window?.Grid is { } grid) grid.ReverseIntoClose(OnConcealReady);
                else OnConcealReady();
                break;
            // A toggle during the close zoom is ignored: the grid is on its way out already.
            case OverlayPhase.Closing:
                break;
        }
    }

    private void Show()
    {
        using var _ = Log.StartActivity("show overlay");
        Prewarm();
        // A grid built for another screen layout or desktop set would draw wrong regions: it is
        // rebuilt once for the current one.
        if (_window!.Grid is { } built && built.IsStale())
        {
            Invalidate();
            Prewarm();
        }

        var window = _window!;
        if (window.Grid is { } grid)
        {
            grid.Attach();
            // Every preview is refreshed on each reveal, because the grid was built earlier and
            // may be out of date.
            grid.RefreshAllPreviews();
        }

        var animated = OverlayConfiguration.OpenCloseZoomAnimates;
        // Without the zoom nothing runs, so the overlay takes input at once.
        _phase = animated ? OverlayPhase.Opening : OverlayPhase.Open;
        // The overlay's own toggle group stays active while the others are suppressed, and the
        // suppression is released on every path that hides it.
        _globalHotkeySuppression = _globalHotkeys.SuppressForOpenOverlay(_toggleGroup);
        _analyticsEventBus.Publish(!animated
            ? new AnalyticsEvent.Overlay.RevealedWithoutZoom()
            : World == OverlayWorld.Stitched
                ? new AnalyticsEvent.Overlay.OpenAnimationStarted.Stitched()
                : new AnalyticsEvent.Overlay.OpenAnimationStarted.PerMonitor());
        window.Reveal(animated, OnOpened);
    }

    private void OnOpened()
    {
        if (_phase == OverlayPhase.Opening) _phase = OverlayPhase.Open;
    }

    /// <summary>
    /// Hides the grid at once, without the close zoom: the other grid is about to open.
    /// </summary>
    public void Conceal()
    {
        if (_phase == OverlayPhase.Hidden) return;
        _window?.Grid?.AbortZoom();
        OnConcealReady();
    }

    private void ReleaseGlobalHotkeySuppression()
    {
        _globalHotkeySuppression?.Dispose();
        _globalHotkeySuppression = null;
    }

    /// <summary>
    /// Builds everything once, off screen — the window, its grid and the previews — and hides it
    /// again, so a later show only has to reveal what is already built.
    /// </summary>
    public void Prewarm()
    {
        if (_window != null) return;
        using var _ = InfoLog.ExecutionTime("build grid (hidden, ready to reveal)");
        var window = _overlayWindowFactory.Create(this);
        _window = window;
        // Shown once, off screen: this makes the native window, the hosted child window and, with
        // its first size, the grid.
        window.Show();
        window.Conceal();
        // A freshly built window starts hidden, whatever the view showed before.
        _phase = OverlayPhase.Hidden;
    }

    /// <remarks>
    ///     Deferred so a dismiss started by an event handler on the overlay's own window (a click
    ///     outside it) doesn't dispose the window while that handler is still unwinding.
    /// </remarks>
    internal void Dismiss() => UiThread.Post(DismissNow);

    private void DismissNow()
    {
        // A dismiss posted during an animation, or after the overlay is already hidden, is
        // dropped.
        if (_phase != OverlayPhase.Open) return;
        Close(target: null);
    }

    private void Close(DesktopId? target)
    {
        _phase = OverlayPhase.Closing;
        if (OverlayConfiguration.OpenCloseZoomAnimates && _window?.Grid is { } grid)
        {
            _analyticsEventBus.Publish(new AnalyticsEvent.Overlay.CloseAnimationStarted());
            grid.PlayClose(target, OnConcealReady);
        }
        else
        {
            OnConcealReady();
        }
    }

    private void OnConcealReady()
    {
        if (_window is { } window)
        {
            window.Conceal();
            window.Grid?.Detach();
        }
        _phase = OverlayPhase.Hidden;
        ReleaseGlobalHotkeySuppression();
    }

    /// <summary>
    /// Switches to <paramref name="clicked"/> and closes the grid onto it. During the open zoom the
    /// zoom is redirected to close onto it instead.
    /// </summary>
    public void SwitchToAndClose(Desktop clicked)
    {
        if (_phase is OverlayPhase.Hidden or OverlayPhase.Closing) return;
        // The clicked desktop may be gone by the time of the click; the overlay then closes with
        // no target and doesn't switch.
        var desktop = DesktopGrid.Find(clicked.Id);
        if (desktop != null)
        {
            desktop.SwitchTo(DesktopSwitchBehavior.Default);
            _wallpaperReconciler.Repaint();
        }

        if (_phase == OverlayPhase.Opening && desktop != null && _window?.Grid is { } opening)
        {
            _phase = OverlayPhase.Closing;
            opening.RedirectIntoClose(desktop.Id, OnConcealReady);
            return;
        }

        _phase = OverlayPhase.Closing;
        // Posted for the same reason as Dismiss: the click handler is still unwinding on the
        // overlay's window.
        UiThread.Post(() => Close(desktop?.Id));
    }

    /// <summary>
    /// Works out where a drop lands without moving anything; the returned move runs when the drop's
    /// settle lands.
    /// </summary>
    public PendingDrop ResolveDrop(DesktopDrop drop)
    {
        var source = DesktopGrid.Find(drop.Source.Id);
        var target = DesktopGrid.Find(drop.Target.Id);
        // If either desktop no longer exists the drop does nothing.
        if (source is null || target is null) return PendingDrop.Nothing;

        var plan = new DropPlan(drop, source, target, VirtualScreen);
        return new PendingDrop(
            plan.Outcome,
            () =>
            {
                using var _ = InfoLog.ExecutionTime(
                    $"drag {drop.Unit.Label} {(drop.Swap ? "swap" : "move")} desktop {source.Index}@{drop.GrabbedAt} -> desktop {target.Index}@{drop.ReleasedAt}");
                // Retargeting a maximized window can take the foreground from the overlay, so it
                // is claimed back once, after both directions have moved.
                if (plan.MoveWindows()) _window?.ClaimTopmostForegroundAndKeyboardFocus();
            });
    }

    /// <summary>
    ///     Everything cached is bound to a layout that no longer exists.
    /// </summary>
    public void Invalidate()
    {
        // Once closed, the next Show or Prewarm builds a new window for the current layout.
        _window?.Close();
        _window = null;
        _phase = OverlayPhase.Hidden;
        ReleaseGlobalHotkeySuppression();
    }

    public void Dispose() => Invalidate();
}
