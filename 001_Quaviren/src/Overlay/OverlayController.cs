using Compze.Internals.Logging;
using Avalonia.Threading;
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops;
using Quaviren.Desktops.Grid;
using Quaviren.Geometry.IDCompositionVisualSpace;
using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Overlay.Interaction;
using Quaviren.Settings;
using Quaviren.Input.Hotkeys;
using Quaviren.Windowing;
using Monitor = Quaviren.Geometry.VirtualScreenSpace.Monitor;

namespace Quaviren.Overlay;

/// <summary>
///     One view of the desktop grid: shows and dismisses it, switches desktops when one is
///     activated and carries out drops between desktops.
/// </summary>
public sealed class OverlayController : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<OverlayController>();
    private static readonly ILevelLogger InfoLog = Log.Info();
    private readonly OverlaySurfaceFactory _surfaceFactory;
    private readonly IOverlayConfiguration _configuration;
    private readonly GlobalHotkeys _globalHotkeys;
    private readonly GlobalHotkeyGroup _toggleGroup;
    private readonly Action _onSwitched;
    private readonly DesktopMonitorMirrorCache _cache;
    private readonly DesktopGrid _desktops;
    private readonly Dispatcher _dispatcher = Dispatcher.UIThread;
    private IDisposable? _globalHotkeySuppression;
    private OverlaySession? _session;
    private bool _animating;
    private bool _visible;

    internal OverlayController(DesktopMonitorMirrorCache cache, DesktopGrid desktops, IOverlayConfiguration configuration, OverlaySurfaceFactory surfaceFactory, GlobalHotkeys globalHotkeys, GlobalHotkeyGroup toggleGroup, Action onSwitched)
    {
        _cache = cache;
        _desktops = desktops;
        _configuration = configuration;
        _surfaceFactory = surfaceFactory;
        _globalHotkeys = globalHotkeys;
        _toggleGroup = toggleGroup;
        _onSwitched = onSwitched;
    }

    public bool IsVisible => _visible;

    public void Toggle()
    {
        // A toggle during an open or close animation is ignored, so the two can't overlap.
        if (_animating) return;
        if (_visible) Dismiss();
        else Show();
    }

    private void Show()
    {
        Prewarm();
        using var _ = Log.StartActivity("show overlay");
        var animated = AppSettings.Current.OpenCloseZoomAnimates;
        var animateFocusRing = AppSettings.Current.FocusRingFadeInAnimates;
        // A first reveal that fails is taken to come from a stale session: it's rebuilt and tried
        // once more, and the result of that second try isn't checked.
        if (!TryReveal())
        {
            Invalidate();
            Prewarm();
            TryReveal();
        }
        _visible = true;
        // Without the zoom nothing runs, so the overlay takes input at once.
        _animating = animated;
        // The overlay's own toggle group stays active while the others are suppressed, and the
        // suppression is released on every path that hides it.
        _globalHotkeySuppression = _globalHotkeys.SuppressForOpenOverlay(_toggleGroup);

        bool TryReveal() => _session!.Reveal(animated, animateFocusRing, OnOpened);
    }

    private void OnOpened() => _animating = false;

    public void Hide()
    {
        if (!_visible) return;
        _session!.Hide();
        _visible = false;
        _animating = false;
        ReleaseGlobalHotkeySuppression();
    }

    private void ReleaseGlobalHotkeySuppression()
    {
        _globalHotkeySuppression?.Dispose();
        _globalHotkeySuppression = null;
    }

    public void Prewarm()
    {
        if (_session != null) return;
        using var _ = Log.StartActivity("prewarm overlay");
        _session = OverlaySession.Open(
            cache: _cache,
            desktops: _desktops,
            surfaceFactory: _surfaceFactory,
            style: _configuration.PreviewStyle,
            onActivate: Activate,
            onDrop: Drop,
            onDismiss: Dismiss,
            wrap: _configuration.WrapAround);
        // A freshly built session starts hidden, whatever the view showed before.
        _visible = false;
    }

    /// <remarks>
    ///     Deferred so a dismiss started by an event handler on the overlay's own window (a click
    ///     outside it) doesn't dispose the window while that handler is still unwinding.
    /// </remarks>
    private void Dismiss() => _dispatcher.Post(DismissNow);

    private void DismissNow()
    {
        // A dismiss posted during an animation, or after the overlay is already hidden, is
        // dropped.
        if (!_visible || _animating) return;
        _animating = true;
        Close(target: null);
    }

    private void Close(DesktopId? target)
    {
        if (AppSettings.Current.OpenCloseZoomAnimates)
            _session!.CloseWithZoom(target, OnConcealed);
        else
        {
            _session!.Hide();
            OnConcealed();
        }
    }

    private void OnConcealed()
    {
        _visible = false;
        _animating = false;
        ReleaseGlobalHotkeySuppression();
    }

    private void Activate(Desktop clicked)
    {
        if (_animating) return;
        DesktopId? target = null;
        // The clicked desktop may be gone by the time of the click; the overlay then closes with
        // no target and doesn't switch.
        var desktop = _desktops.Find(clicked.Id);
        if (desktop != null)
        {
            desktop.SwitchTo(DesktopSwitchBehavior.Default);
            _onSwitched();
            target = clicked.Id;
        }
        _animating = true;
        // Posted for the same reason as Dismiss: the click handler is still unwinding on the
        // overlay's window.
        _dispatcher.Post(() => Close(target));
    }

    private PendingDrop Drop(DesktopDrop drop)
    {
        var screen = VirtualScreen.Current();
        var source = _desktops.Find(drop.Source.Id);
        var target = _desktops.Find(drop.Target.Id);
        // If either desktop no longer exists the drop does nothing.
        if (source is null || target is null) return PendingDrop.Nothing;

        // The monitor under each end of the drag's path, not each window's own.
        var grabMonitor = screen.MonitorAt(drop.GrabbedAt);
        var dropMonitor = screen.MonitorAt(drop.ReleasedAt);
        var movingOut = drop.Unit.RidingFrom(source, grabMonitor, screen);
        IReadOnlyList<ManagedWindow> movingBack = drop.Swap
            ? drop.Unit.RidingFrom(target, dropMonitor, screen)
            : [];
        var draggedChangedMonitor = grabMonitor != dropMonitor;

        // Only a subset that changed monitors arrives offset by the distance between them.
        var fromTarget = drop.Unit.RidesSubset && draggedChangedMonitor
            ? dropMonitor.Bounds.TopLeft - grabMonitor.Bounds.TopLeft
            : default;
        var arrivals = new DropOutcome(
            new DropArrivals(movingOut, fromTarget),
            new DropArrivals(movingBack, fromTarget.Negated()));

        // Only the arrivals are worked out now. The actual move runs later, when the drop's glide
        // lands.
        return new PendingDrop(
            arrivals,
            () =>
            {
                using var _ = InfoLog.ExecutionTime(
                    $"drag {drop.Unit.Label} {(drop.Swap ? "swap" : "move")} desktop {source.Index}@{grabMonitor.Bounds.TopLeft} -> desktop {target.Index}@{dropMonitor.Bounds.TopLeft}");
                // Each direction is gathered onto the monitor at its own end of the drag, and
                // only when the drag changed monitors.
                var retargeted = MoveGroup(movingOut, source, target, screen, draggedChangedMonitor ? dropMonitor : null, drop.Unit.RidesSubset);
                retargeted |= MoveGroup(movingBack, target, source, screen, draggedChangedMonitor ? grabMonitor : null, drop.Unit.RidesSubset);
                _session!.RefreshPreviews();
                // Done once, after both directions, because retargeting a maximized window can
                // take the foreground from the overlay.
                if (retargeted) _session.Window.ReassertForeground();
            });
    }

    /// <remarks>
    ///     Nothing is repositioned unless there is a monitor to gather onto and repositioning is
    ///     asked for. A maximized window that belongs to another monitor is retargeted; the pass
    ///     reports whether any was, so the caller reasserts the foreground once after both groups
    ///     have moved rather than after each.
    /// </remarks>
    internal static bool MoveGroup(IReadOnlyList<ManagedWindow> windows, Desktop from, Desktop to,
        VirtualScreen screen, Monitor? gatherOnto, bool reposition)
    {
        // Dropping onto the same desktop leaves membership as it is, and only the positions may
        // change.
        if (to.Id != from.Id)
            to.MoveHere(windows);
        if (!reposition || gatherOnto is not { } monitor)
            return false;

        var retargeted = false;
        foreach (var window in windows)
        {
            var move = new MonitorTranslation(screen.MonitorOf(window.Bounds), monitor);
            // Normal windows keep their place relative to their monitor. A maximized window is
            // moved only when it's on a different monitor.
            if (!window.IsMaximized) window.MoveTo(move.Reposition(window.Bounds));
            else if (!move.SameMonitor)
            {
                window.MoveMaximizedTo(monitor);
                retargeted = true;
            }
        }

        return retargeted;
    }

    /// <summary>
    ///     Everything cached is bound to a layout that no longer exists.
    /// </summary>
    public void Invalidate()
    {
        // Once disposed, the next Show or Prewarm builds a new session for the current layout.
        _session?.Dispose();
        _session = null;
        _visible = false;
        _animating = false;
        ReleaseGlobalHotkeySuppression();
    }

    public void Dispose() => Invalidate();
}
