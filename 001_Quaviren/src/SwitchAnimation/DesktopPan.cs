using Avalonia.Threading;
using Compze.Contracts;
using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Composition.Animations;
using Quaviren.Composition.Images;
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Switching;
using Quaviren.Geometry;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Input.Hotkeys;
using Quaviren.Windowing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Vanara.PInvoke;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;
using SafeHWND = Vanara.PInvoke.User32.SafeHWND;
using WindowStylesEx = Vanara.PInvoke.User32.WindowStylesEx;

namespace Quaviren.SwitchAnimation;

internal sealed partial class DesktopPan : IDisposable
{
    /// <summary>
    /// Multiplies the base slide speed to give the cruise speed of each leg; the final leg then
    /// eases from this speed down to rest.
    /// </summary>
    private const double TopSpeedFactor = 3.0;
    /// <summary>
    /// Grace period after the curve ends before waiting for the OS switch to settle, so the last
    /// frame is on screen before the host is concealed.
    /// </summary>
    private static readonly TimeSpan ConcealAfterArrival = TimeSpan.FromMilliseconds(50);

    private static readonly ILogger Log = CompzeLogger.For<DesktopPan>();
    private static readonly ILevelLogger InfoLog = Log.Info();
    private static readonly ILevelLogger DebugLog = Log.Debug();

    private readonly DesktopMonitorMirrorCache _cache;
    private readonly VirtualScreen _screen = VirtualScreen.Current();
    private readonly DesktopGrid _desktops;
    private readonly GlobalHotkeys _globalHotkeys;
    private readonly Dictionary<int, SlidePanel> _panels = [];
    private readonly Stopwatch _playClock = new();

    private readonly SlideHostWindow _host;
    private readonly IDCompositionTarget _target;
    private readonly IDCompositionVisual _sceneRoot;
    private readonly IDCompositionVisual _slidingRoot;
    private readonly CarriedWindowMirror _carriedWindowMirror;

    private DesktopSwitchRoute _route = null!;
    private DesktopSwitchGlidePath _glidePath = null!;
    private DesktopSwitchJourney _journey = null!;
    private IReadOnlyList<Desktop> _glideDesktops = null!;
    private ManagedWindow? _carriedWindow;
    private GlideMotion? _motion;
    private DispatcherTimer? _step;
    private AnimationStyle _slideHorizontal;
    private AnimationStyle _slideVertical;
    private IActivityScope? _switchActivity;
    private bool _running;
    private IDisposable? _globalHotkeySuppression;
    /// <summary>
    /// Bumped on every extension so a conceal scheduled for an older curve sees a stale epoch and
    /// does not finish a glide that is still moving.
    /// </summary>
    private int _glideEpoch;
    private bool _disposed;

    public DesktopPan(DesktopMonitorMirrorCache cache, DesktopGrid desktops, GlobalHotkeys globalHotkeys)
    {
        _cache = cache;
        _desktops = desktops;
        _globalHotkeys = globalHotkeys;
        _host = new SlideHostWindowClass().CreateAt(OffScreenArea);
        _target = App.CompositionDevice.CreateTarget(_host);
        _sceneRoot = App.CompositionDevice.CreateVisual();
        _slidingRoot = App.CompositionDevice.CreateVisual();
        _sceneRoot.AddBottomVisual(_slidingRoot);
        _target.SetRoot(_sceneRoot);
        _carriedWindowMirror = new CarriedWindowMirror(_screen.Bounds);
    }

    public bool IsGliding => _running;

    public void Steer(Direction direction, bool wrap)
    {
        if (_disposed) return;
        if (_running) ExtendGlide(direction); else StartGlide(direction, wrap, null);
    }

    public void Carry(ManagedWindow window, Direction direction, bool wrap)
    {
        if (_disposed) return;
        if (_running) ExtendGlide(direction); else StartGlide(direction, wrap, window);
    }

    public void Prewarm() => _carriedWindowMirror.Warm();

    private GlobalHotkeyGroup LiveHotkeyGroup => _carriedWindow is not null
        ? GlobalHotkeyGroup.WindowMoving
        : GlobalHotkeyGroup.DesktopSwitching;

    private void RevealCarriedWindow()
    {
        var carried = _carriedWindow;
        if (carried is null) return;
        _carriedWindowMirror.Show(carried);
        _sceneRoot.AddVisualAbove(_carriedWindowMirror.Visual, _slidingRoot);
    }

    private void ExtendGlide(Direction direction)
    {
        // An extension only happens while running, so the switch activity must already exist.
        using var _ = _switchActivity._assert().NotNull().MakeCurrent();
        // Extensions never wrap; a direction that leaves the grid is ignored and the current glide
        // keeps playing unchanged.
        if (!_route.Extend(direction, wrap: false)) return;
        _glidePath.ExtendTo(direction, _route.Target);
        _glideEpoch++;

        EnsurePanel(_route.Target);
        // Replans from where the sliding root is now: the point reached on the current leg, then
        // the waypoints not yet reached.
        var replanFrom = _motion!.RemainingWaypointsAt(_playClock.Elapsed);
        var currentDestination = _glidePath.Placements[^1];
        // Placements are where pages sit; the root moves the opposite way, hence the negation so
        // the new page ends at zero.
        PlayGlideAlong([.. replanFrom, currentDestination.Negated()]);
        FlipTo(_route.Target);
    }

    private void RevealAndGlide()
    {
        using (InfoLog.ExecutionTime("reveal cover + start glide"))
        {
            // The cover is revealed before the OS flip so the real desktop change happens hidden
            // behind the mirrors.
            RevealCover();
            PlayGlideAlong(_glidePath.Placements.Select(placement => placement.Negated()).ToList());
        }
        _switchActivity._assert().NotNull().LogElapsed("glide on screen");
        using (InfoLog.ExecutionTime("flip OS to target desktop (under cover)"))
        {
            FlipTo(_route.Target);
        }
    }

    private void PlayGlideAlong(IReadOnlyList<ScreenOffset> waypoints)
    {
        var motion = new GlideMotion(waypoints, TopSpeedX, TopSpeedY, _slideHorizontal.Easing, _slideVertical.Easing);

        using (DebugLog.ExecutionTime("build glide curve + commit to compositor"))
        {
            // Each animation is released right after it is attached; the visual keeps using it
            // until the next commit replaces it.
            using (var animationX = motion.BuildOffsetX()) _slidingRoot.SetOffsetX(animationX);
            using (var animationY = motion.BuildOffsetY()) _slidingRoot.SetOffsetY(animationY);
            App.CompositionDevice.Commit();
        }

        _motion = motion;
        // The clock is measured from this commit so RemainingWaypointsAt can locate the live
        // position when a glide is extended.
        _playClock.Restart();
        // Scheduling through After replaces any pending conceal, so only the latest curve's timer
        // fires.
        After(motion.Duration + ConcealAfterArrival, ConcealOnceSwitchSettles);
    }

    private async void ConcealOnceSwitchSettles()
    {
        // Stopping the clock freezes the elapsed time at arrival, so a late extension replans from
        // the resting point.
        _playClock.Stop();
        var epoch = _glideEpoch;
        // Another extension can arrive during this await; the epoch check below then skips Finish
        // and leaves the newer glide running.
        await _journey.WhenSettled();
        if (!_disposed && epoch == _glideEpoch) Finish();
    }

    private void Finish()
    {
        var activity = _switchActivity._assert().NotNull();
        using (activity.MakeCurrent())
        {
            // Focus is handed over before the host moves off screen, while the desktop reached is
            // already current.
            HandArrivalFocus();
            _host.Conceal(OffScreenArea);
            ReleasePanels();
            ConcealCarriedWindow();
            RestSlidingRoot();
            App.CompositionDevice.Commit();
            _motion = null;
            // Per-glide state is cleared only after the steps above have used it; the next
            // StartGlide must set it again.
            _route = null!;
            _glidePath = null!;
            _journey = null!;
            _glideDesktops = null!;
            _carriedWindow = null;
            _running = false;
            _globalHotkeySuppression._assert().NotNull().Dispose();
            _globalHotkeySuppression = null;
            activity.Dispose();
            _switchActivity = null;
        }
    }

    private void HandArrivalFocus()
    {
        // A carried window takes focus itself; otherwise the desktop restores whatever it had
        // focused.
        if (_carriedWindow is { } carried) carried.BringToForeground();
        else LiveDesktop(_route.Target).RestoreArrivalFocus();
    }

    private void ConcealCarriedWindow()
    {
        if (_carriedWindow is null) return;
        _sceneRoot.RemoveVisual(_carriedWindowMirror.Visual);
        _carriedWindowMirror.Hide();
    }

    private void ReleasePanels()
    {
        foreach (var panel in _panels.Values)
        {
            // Each panel is released and detached from the sliding root before disposal so no
            // disposed visual stays in the tree.
            panel.Release();
            _slidingRoot.RemoveVisual(panel.Root);
            panel.Dispose();
        }
        _panels.Clear();
    }

    private void FlipTo(int position)
    {
        var target = LiveDesktop(position);
        if (_carriedWindow is { } carried)
        {
            // The carried window moves before aiming, so the target desktop is never shown empty
            // and the reveal is always off.
            target.MoveHere(carried);
            _journey.AimAt(target, reveal: false);
        }
        else _journey.AimAt(target, reveal: target.Windows().Count == 0);
    }

    private Desktop LiveDesktop(int position) => _glideDesktops[position];

    private void RestSlidingRoot()
    {
        _slidingRoot.SetOffsetX(0);
        _slidingRoot.SetOffsetY(0);
    }

    private void After(TimeSpan delay, Action action)
    {
        _step?.Stop();
        _step = new DispatcherTimer { Interval = delay };
        // One-shot: the timer stops itself before running the action so the action fires only once
        // per After call.
        _step.Tick += (_, _) => { _step.Stop(); action(); };
        _step.Start();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Timers and the clock stop first so no callback runs against visuals disposed further
        // down.
        _step?.Stop();
        _playClock.Stop();
        _globalHotkeySuppression?.Dispose();
        _switchActivity?.Dispose();
        ReleasePanels();
        _carriedWindowMirror.Dispose();
        _slidingRoot.Dispose();
        _sceneRoot.Dispose();
        _target.Dispose();
        _host.Dispose();
    }
}

internal sealed class GlideMotion
{
    /// <summary>
    /// The final leg lasts this many times longer than a cruise leg of the same length, leaving
    /// room to ease to rest.
    /// </summary>
    private const double CruiseToAverageRatio = 3.0;

    private readonly IReadOnlyList<ScreenOffset> _waypoints;
    private readonly IReadOnlyList<Leg> _legs;
    private readonly double _totalSeconds;
    private readonly EasingCurve _horizontalEasing;
    private readonly EasingCurve _verticalEasing;

    public GlideMotion(
        IReadOnlyList<ScreenOffset> waypoints,
        double topSpeedX,
        double topSpeedY,
        EasingCurve horizontalEasing,
        EasingCurve verticalEasing)
    {
        // Repeated points would make zero-length legs; collapsing them keeps leg indexes aligned
        // with waypoint indexes.
        _waypoints = WithoutConsecutiveDuplicates(waypoints);
        _legs = LegsBetween(_waypoints, topSpeedX, topSpeedY);
        _totalSeconds = _legs.Sum(it => it.Seconds);
        _horizontalEasing = horizontalEasing;
        _verticalEasing = verticalEasing;
    }

    public TimeSpan Duration => TimeSpan.FromSeconds(_totalSeconds);

    public IDCompositionAnimation BuildOffsetX() => BuildAxis(it => it.DeltaX);

    public IDCompositionAnimation BuildOffsetY() => BuildAxis(it => it.DeltaY);

    public IReadOnlyList<ScreenOffset> RemainingWaypointsAt(TimeSpan elapsed)
    {
        var clock = elapsed.TotalSeconds;
        var legStart = 0.0;
        for (var index = 0; index < _legs.Count; index++)
        {
            var leg = _legs[index];
            var isLastLeg = index == _legs.Count - 1;
            // The last leg also catches any time beyond the curve, so elapsed past the end clamps
            // to the final position.
            if (clock < legStart + leg.Seconds || isLastLeg)
            {
                // A zero-length leg counts as already complete, which avoids a division by zero.
                var progress = leg.Seconds > 0 ? Math.Clamp((clock - legStart) / leg.Seconds, 0.0, 1.0) : 1.0;
                // The final leg is eased, so the position uses the eased progress, not the linear
                // fraction of its time.
                var landedProgress = leg.IsFinal ? FinalLegEasing.ProgressAt(progress) : progress;
                var landingHere = _waypoints[index].Plus(leg.Delta.Scaled(landedProgress));
                return _waypoints.Skip(index + 1).Prepend(landingHere).ToList();
            }
            legStart += leg.Seconds;
        }
        return [_waypoints[^1]];
    }

    private EasingCurve FinalLegEasing
    {
        get
        {
            // Legs move along one axis; the final leg's axis picks which easing governs the
            // landing.
            var easing = _legs[^1].Delta.DeltaX != 0 ? _horizontalEasing : _verticalEasing;
            // After cruise legs, the landing starts at cruise speed, three times its average; a
            // lone leg starts from its easing's own speed.
            return _legs.Count != 1 ? easing with { StartSpeed = CruiseToAverageRatio } : easing;
        }
    }

    private IDCompositionAnimation BuildAxis(Func<ScreenOffset, double> axis)
    {
        var animation = App.CompositionDevice.CreateAnimation();
        var elapsed = 0.0;
        var value = axis(_waypoints[0]);
        foreach (var leg in _legs)
        {
            var delta = axis(leg.Delta);
            var seconds = leg.Seconds;
            if (leg.IsFinal)
            {
                var (a1, b2, d3) = FinalLegEasing.PolynomialFor(delta, seconds);
                animation.AddCubic(elapsed, (float)value, (float)a1, (float)b2, (float)d3);
            }
            else
            {
                // Cruise legs are linear: constant velocity of delta over seconds, with no
                // quadratic or cubic terms.
                animation.AddCubic(elapsed, (float)value, (float)(delta / seconds), 0, 0);
            }
            value += delta;
            elapsed += seconds;
        }
        animation.End(elapsed, (float)value);
        return animation;
    }

    private static IReadOnlyList<Leg> LegsBetween(
        IReadOnlyList<ScreenOffset> waypoints,
        double topSpeedX,
        double topSpeedY)
    {
        var legs = new List<Leg>();
        for (var waypointIndex = 1; waypointIndex < waypoints.Count; waypointIndex++)
        {
            var delta = waypoints[waypointIndex].Minus(waypoints[waypointIndex - 1]);
            var isFinalLeg = waypointIndex == waypoints.Count - 1;
            // Moving horizontally uses the horizontal top speed, otherwise the vertical one.
            var topSpeed = delta.DeltaX != 0 ? topSpeedX : topSpeedY;
            var stretch = isFinalLeg ? CruiseToAverageRatio : 1.0;
            // Example: a 1920-wide leg at 3840 px/s takes 0.5 s as cruise, and 1.5 s as the final
            // leg.
            legs.Add(new Leg(delta, stretch * delta.Length / topSpeed, isFinalLeg));
        }
        return legs;
    }

    private readonly record struct Leg(ScreenOffset Delta, double Seconds, bool IsFinal);

    private static IReadOnlyList<ScreenOffset> WithoutConsecutiveDuplicates(IReadOnlyList<ScreenOffset> points)
    {
        var unique = new List<ScreenOffset> { points[0] };
        foreach (var point in points.Skip(1))
            if (point != unique[^1]) unique.Add(point);
        return unique;
    }
}

internal sealed partial class DesktopSwitchRoute(int originPosition, GridShape grid)
{
    private readonly GridShape _grid = grid;

    public int Origin { get; } = originPosition;
    public int Target { get; private set; } = originPosition;
}

/// <summary>
/// The flipbook pages laid out in apparent screen positions: the origin at zero, every page touching
/// the one behind it.
/// </summary>
internal sealed class DesktopSwitchGlidePath(int originPosition, double screenWidth, double screenHeight)
{
    private readonly double _screenWidth = screenWidth;
    private readonly double _screenHeight = screenHeight;
    private readonly List<ScreenOffset> _placements = [new(0, 0)];
    private readonly Dictionary<int, ScreenOffset> _placementByPosition = new() { [originPosition] = new(0, 0) };

    public IReadOnlyList<ScreenOffset> Placements => _placements;

    public ScreenOffset PlacementOf(int position) => _placementByPosition[position];

    public void ExtendTo(Direction direction, int position)
    {
        var placement = _placements[^1].Plus(ExtentOf(direction));
        _placements.Add(placement);
        // TryAdd keeps the first placement of a desktop visited twice, so its panel stays where it
        // first appeared.
        _placementByPosition.TryAdd(position, placement);
    }

    private ScreenOffset ExtentOf(Direction direction) => direction switch
    {
        Direction.Left => new ScreenOffset(-_screenWidth, 0),
        Direction.Right => new ScreenOffset(_screenWidth, 0),
        Direction.Up => new ScreenOffset(0, -_screenHeight),
        Direction.Down => new ScreenOffset(0, _screenHeight),
        _ => new ScreenOffset(0, 0)
    };
}

/// <summary>
/// The window the virtual desktops pan on.
/// </summary>
internal sealed class SlideHostWindow : StaticWindow
{
    internal SlideHostWindow(SafeHWND handle) : base(handle) => this.DeclareNotAFullScreenApp();

    public void RevealCoveringTaskbar(ScreenRect onScreen) => this.MoveToFront(onScreen.TopLeft);

    public void RevealBehindTaskbar(ScreenRect onScreen) => this.MoveTo(onScreen.TopLeft);

    public void Conceal(ScreenRect offScreen) => this.MoveTo(offScreen.TopLeft);
}

internal sealed class SlideHostWindowClass : NativeWindowClass<SlideHostWindow>
{
    /// <summary>
    /// The system STATIC class is used so no custom window procedure needs registering.
    /// </summary>
    protected override string ClassName => "STATIC";

    /// <summary>
    /// NOACTIVATE and TOOLWINDOW keep the host from taking focus or showing in the taskbar;
    /// NOREDIRECTIONBITMAP leaves its content to DirectComposition.
    /// </summary>
    protected override WindowStyles Styles => new(
        User32.WindowStyles.WS_POPUP | User32.WindowStyles.WS_VISIBLE,
        WindowStylesEx.WS_EX_TOOLWINDOW | WindowStylesEx.WS_EX_NOREDIRECTIONBITMAP |
            WindowStylesEx.WS_EX_TOPMOST | WindowStylesEx.WS_EX_NOACTIVATE);

    protected override SlideHostWindow NewWindow(SafeHWND handle) => new(handle);

    public SlideHostWindow CreateAt(ScreenRect area) => Create(null, (int)area.Left, (int)area.Top, (int)area.Width, (int)area.Height);
}
