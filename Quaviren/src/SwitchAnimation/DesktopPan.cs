/*
 * Animates a desktop switch as a slide across mirrored desktop panels, where a press either starts
 * a glide or, while one is in flight, extends it by another step. Starting builds the scene,
 * reveals the host window and commits the motion to the compositor, and only then flips the OS to
 * the target desktop. Every start or extension reschedules a single timer; when it fires and the
 * switch has settled, the host is concealed and the glide released. GlideMotion turns a list of
 * panel placements into cubic animation segments for each axis and can report where the motion
 * stands at a given time, so an extension replans from there. DesktopSwitchGlidePath lays those
 * placements out one screen apart.
 */
using Compze.Internals.Logging;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Geometry;
using Quaviren.Input.Hotkeys;
using Quaviren.Settings;
using Quaviren.Settings.Animations;
using Quaviren.SwitchAnimation.Composition;
using Quaviren.Telemetry.Analytics;
using Quaviren.Telemetry.Analytics.Events.Implementation;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.SwitchAnimation;

/// <summary>
/// Glides between desktops: the slide host covers the screen with mirrors of the desktops along
/// the route, the real switch happens hidden behind them, and the host is concealed once the switch
/// has settled. A glide in flight is extended by further presses rather than restarted.
/// </summary>
internal sealed class DesktopPan : IDisposable
{
    /// <summary>
    /// Margin added after the motion's duration before the conceal step runs.
    /// </summary>
    private static readonly TimeSpan ConcealAfterArrival = TimeSpan.FromMilliseconds(50);

    private static readonly ILogger Log = CompzeLogger.For<DesktopPan>();
    private static readonly ILevelLogger InfoLog = Log.Info();
    private static readonly ILevelLogger DebugLog = Log.Debug();

    private readonly VirtualScreen _screen;
    private readonly AppSettings _settings;
    private readonly CompositionDevice _compositionDevice;
    private readonly AnalyticsEventBus _analyticsEventBus;
    private readonly SlideHostWindow _host;
    private readonly SlideScene _scene;
    private readonly CarriedWindowMirror _carriedWindowMirror;
    private readonly GlideEquipment _equipment;
    private readonly OneShotUiThreadTimer _step;

    /// <summary>
    /// Null between glides; whether it is set decides if a press goes to Extend or to StartGlide.
    /// </summary>
    private GlideInFlight? _glide;
    /// <summary>
    /// Bumped on every successful extension, so a conceal step that captured an older value knows
    /// the target has moved on.
    /// </summary>
    private int _glideEpoch;
    private bool _disposed;

    public DesktopPan(
        DesktopMonitorMirrorCache cache,
        DesktopGrid desktops,
        GlobalHotkeys globalHotkeys,
        AppSettings settings,
        VirtualScreen screen,
        CompositionDevice compositionDevice,
        WallpaperLayer wallpaperLayer,
        WindowRegistry windowRegistry,
        AnalyticsEventBus analyticsEventBus,
        IUiThread uiThread)
    {
        _screen = screen;
        _settings = settings;
        _compositionDevice = compositionDevice;
        _analyticsEventBus = analyticsEventBus;
        _step = new OneShotUiThreadTimer(uiThread);
        // The host starts parked at OffScreenArea, the same place Finish returns it to.
        _host = new SlideHostWindowClass().CreateAt(OffScreenArea);
        _scene = new SlideScene(_host, compositionDevice);
        _carriedWindowMirror = new CarriedWindowMirror(_screen.Bounds, compositionDevice, windowRegistry);
        _equipment = new GlideEquipment(desktops, screen, globalHotkeys, cache, _scene, _carriedWindowMirror, settings, compositionDevice, wallpaperLayer);
    }

    public bool IsGliding => _glide is not null;

    /// <summary>A switch one desktop over, or a further step of the glide in flight.</summary>
    public void Steer(Direction direction, bool wrap)
    {
        if (_disposed) return;
        // While a glide is in flight the wrap flag is ignored, since extensions never wrap.
        if (_glide is { } glide) Extend(glide, direction);
        else StartGlide(direction, wrap, carriedGroup: null);
    }

    /// <summary>Carries the foreground window group one desktop over, gliding there.</summary>
    public void StartCarry(ForegroundWindowGroup group, Direction direction, bool wrap)
    {
        if (_disposed) return;
        // An in-flight glide keeps whatever it already carries; the group passed here is used only
        // when a new glide starts.
        if (_glide is { } glide) Extend(glide, direction);
        else StartGlide(direction, wrap, group);
    }

    /// <summary>A further step of the glide in flight, carrying whatever it carries.</summary>
    public void ExtendCarry(Direction direction)
    {
        // With no glide in flight the press is dropped rather than starting a new glide.
        if (_disposed || _glide is not { } glide) return;
        Extend(glide, direction);
    }

    public void Prewarm() => _carriedWindowMirror.Warm();

    /// <summary>One screen height above the virtual screen, where the host waits between glides.</summary>
    private ScreenRect OffScreenArea => _screen.Bounds.TranslatedBy(new ScreenOffset(0, -_screen.Bounds.Height));

    private void StartGlide(Direction direction, bool wrap, ForegroundWindowGroup? carriedGroup)
    {
        var activity = Log.StartActivity("desktop switch");
        var glide = GlideInFlight.Toward(direction, wrap, carriedGroup, activity, _equipment);
        if (glide is null)
        {
            // The grid ends there and does not wrap: nothing glides.
            activity.Dispose();
            _analyticsEventBus.Publish(new AnalyticsEvent.DesktopSwitch.RequestToSwitchToDesktopOutsideGridAborted());
            return;
        }

        // From here on, further presses extend this glide instead of starting another.
        _glide = glide;
        _analyticsEventBus.Publish(glide.IsCarryingForegroundWindow
            ? new AnalyticsEvent.DesktopSwitch.Glide.Started.CarryingForegroundWindow()
            : new AnalyticsEvent.DesktopSwitch.Glide.Started.CarryingNoWindow());
        using (activity.MakeCurrent())
        {
            glide.RememberDepartureForeground();
            using (InfoLog.ExecutionTime("reveal cover + start glide"))
            {
                glide.BuildScene();
                RevealCover();
                PlayGlide(glide);
            }
            activity.LogElapsed("glide on screen");
            using (InfoLog.ExecutionTime("flip OS to target desktop (under cover)"))
            {
                // The OS flip comes last, after the motion is committed and the cover revealed, so
                // the real switch happens while the host hides the desktop.
                glide.FlipToTarget();
            }
        }
    }

    private void Extend(GlideInFlight glide, Direction direction)
    {
        // Work done for the extension is attributed to the switch activity opened when the glide
        // started.
        using var _ = glide.SwitchActivity.MakeCurrent();
        // Extensions never wrap; a direction that leaves the grid is ignored and the current glide
        // keeps playing unchanged.
        // The press is still answered, so the timing it started does not stay open.
        if (!glide.ExtendToward(direction))
        {
            _analyticsEventBus.Publish(new AnalyticsEvent.DesktopSwitch.RequestToSwitchToDesktopOutsideGridAborted());
            return;
        }
        _glideEpoch++;
        _analyticsEventBus.Publish(new AnalyticsEvent.DesktopSwitch.Glide.Extended());
        // The new motion is committed and the conceal timer rescheduled before the OS is flipped
        // onward, the same order as in StartGlide.
        PlayGlide(glide);
        glide.FlipToTarget();
    }

    /// <summary>
    /// The slide host covers the taskbar too, unless the settings keep the taskbar still during a
    /// switch, in which case it slides behind it.
    /// </summary>
    private void RevealCover()
    {
        if (_settings.TaskbarStaysStillDuringSwitch) _host.RevealBehindTaskbar(_screen.Bounds);
        else _host.RevealCoveringTaskbar(_screen.Bounds);
    }

    /// <summary>
    /// Example: a two-leg motion lasting 2 s schedules the conceal step 2.05 s after this commit.
    /// </summary>
    private void PlayGlide(GlideInFlight glide)
    {
        using (DebugLog.ExecutionTime("build glide curve + commit to compositor"))
        {
            _scene.Glide(glide.Motion);
            _compositionDevice.Commit();
        }

        // The clock is measured from this commit so the remaining waypoints can be located when a
        // glide is extended.
        glide.MotionNowPlaying();
        // Scheduling replaces any pending conceal, so only the latest curve's timer fires.
        _step.Schedule(glide.Motion.Duration + ConcealAfterArrival, () => ConcealOnceSwitchSettles(glide));
    }

    private async void ConcealOnceSwitchSettles(GlideInFlight glide)
    {
        // Parking the clock freezes the elapsed time at arrival, so a late extension replans from
        // the resting point.
        glide.MotionParked();
        // Captured before awaiting, so an extension during the wait makes this step return without
        // finishing, leaving the newer timer to conceal.
        var epoch = _glideEpoch;
        await glide.WhenSwitchSettled();
        // The reference check also drops a step whose glide has already been finished or disposed.
        if (!_disposed && epoch == _glideEpoch && ReferenceEquals(_glide, glide)) Finish(glide);
    }

    private void Finish(GlideInFlight glide)
    {
        using (glide.SwitchActivity.MakeCurrent())
        {
            // The arrival foreground is handed over while the host still covers the screen, before
            // Conceal moves it away.
            glide.HandArrivalForeground();
            _host.Conceal(OffScreenArea);
            glide.ConcealCarriedWindow();
            glide.ReleasePanels();
            _scene.Rest();
            // One Commit applies the conceal, panel release and scene rest together.
            _compositionDevice.Commit();
        }
        // Cleared before Dispose so IsGliding turns false and the next press starts a fresh glide.
        _glide = null;
        // Releases the hotkey suppression and ends the switch activity.
        glide.Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Timers stop first so no callback runs against visuals disposed further down.
        _step.Cancel();
        // A glide in flight is disposed directly here, without going through Finish.
        _glide?.Dispose();
        _glide = null;
        _carriedWindowMirror.Dispose();
        _scene.Dispose();
        _host.Dispose();
    }
}

/// <summary>
/// Plans a glide through a list of screen offsets: each leg but the last runs in a straight line at
/// the top speed for its axis, and the last takes three times as long under an easing curve. The
/// same leg timings drive both the compositor animations and the lookup from elapsed time to
/// position used when a glide is extended.
/// </summary>
internal sealed class GlideMotion
{
    /// <summary>
    /// The final leg lasts this many times longer than a cruising leg of equal length, and with
    /// more than one leg the final easing's StartSpeed is set to this value.
    /// </summary>
    private const double CruiseToAverageRatio = 3.0;

    private readonly IReadOnlyList<ScreenOffset> _waypoints;
    private readonly IReadOnlyList<Leg> _legs;
    private readonly double _totalSeconds;
    private readonly EasingCurve _horizontalEasing;
    private readonly EasingCurve _verticalEasing;
    private readonly CompositionDevice _compositionDevice;

    public GlideMotion(
        IReadOnlyList<ScreenOffset> waypoints,
        double topSpeedX,
        double topSpeedY,
        EasingCurve horizontalEasing,
        EasingCurve verticalEasing,
        CompositionDevice compositionDevice)
    {
        _compositionDevice = compositionDevice;
        // Removing repeats keeps every leg with a nonzero delta.
        _waypoints = WithoutConsecutiveDuplicates(waypoints);
        _legs = LegsBetween(_waypoints, topSpeedX, topSpeedY);
        // Example: screen 1920 wide, topSpeedX 3840 per second, two steps right: legs of 0.5 s and
        // 1.5 s, total 2 s.
        _totalSeconds = _legs.Sum(it => it.Seconds);
        _horizontalEasing = horizontalEasing;
        _verticalEasing = verticalEasing;
    }

    public TimeSpan Duration => TimeSpan.FromSeconds(_totalSeconds);

    public IDCompositionAnimation BuildHorizontalOffset() => BuildAxis(it => it.Right);

    public IDCompositionAnimation BuildVerticalOffset() => BuildAxis(it => it.Down);

    /// <summary>
    /// Finds the leg running at the elapsed time by summing leg durations, then returns the point
    /// reached on it followed by every later waypoint.
    /// </summary>
    public IReadOnlyList<ScreenOffset> RemainingWaypointsAt(TimeSpan elapsed)
    {
        var clock = elapsed.TotalSeconds;
        var legStart = 0.0;
        for (var index = 0; index < _legs.Count; index++)
        {
            var leg = _legs[index];
            var isLastLeg = index == _legs.Count - 1;
            // Times past the end fall into the last leg, where progress clamps to 1 and the
            // landing point is the final waypoint.
            if (clock < legStart + leg.Seconds || isLastLeg)
            {
                // Example with legs of 0.5 s and 1.5 s: elapsed 0.25 s lands in leg 0 at progress
                // 0.5, half a screen along, followed by waypoints 1 and 2.
                var progress = leg.Seconds > 0 ? Math.Clamp((clock - legStart) / leg.Seconds, 0.0, 1.0) : 1.0;
                // On the final leg the position follows the eased curve, so time progress is
                // mapped through the same easing the animation uses.
                var landedProgress = leg.IsFinal ? FinalLegEasing.ProgressAt(progress) : progress;
                var landingHere = _waypoints[index].Plus(leg.Delta.Scaled(landedProgress));
                return _waypoints.Skip(index + 1).Prepend(landingHere).ToList();
            }
            legStart += leg.Seconds;
        }
        // Reached only when there are no legs, that is, when all waypoints collapsed to one.
        return [_waypoints[^1]];
    }

    private EasingCurve FinalLegEasing
    {
        get
        {
            var easing = _legs[^1].Delta.Right != 0 ? _horizontalEasing : _verticalEasing;
            // A single-leg motion keeps the configured easing; after cruising legs a copy is used
            // with StartSpeed set to the stretch ratio.
            return _legs.Count != 1 ? easing with { StartSpeed = CruiseToAverageRatio } : easing;
        }
    }

    /// <summary>
    /// Emits one cubic segment per leg, starting at that leg's start time and value, then ends at
    /// the total duration holding the last value; axis picks which coordinate is animated.
    /// </summary>
    private IDCompositionAnimation BuildAxis(Func<ScreenOffset, double> axis)
    {
        var animation = _compositionDevice.CreateAnimation();
        var elapsed = 0.0;
        var value = axis(_waypoints[0]);
        foreach (var leg in _legs)
        {
            var delta = axis(leg.Delta);
            var seconds = leg.Seconds;
            if (leg.IsFinal)
            {
                var (linear, quadratic, cubic) = FinalLegEasing.PolynomialFor(delta, seconds);
                animation.AddCubic(elapsed, (float)value, (float)linear, (float)quadratic, (float)cubic);
            }
            else
            {
                // Cruising legs are linear, with a slope of delta over seconds and no quadratic or
                // cubic term; for example, 1920 over 0.5 s gives 3840.
                animation.AddCubic(elapsed, (float)value, (float)(delta / seconds), 0, 0);
            }
            // Value and time accumulate so each segment starts exactly where the previous one
            // ended.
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
            // Any horizontal component selects topSpeedX; a purely vertical delta uses topSpeedY.
            var topSpeed = delta.Right != 0 ? topSpeedX : topSpeedY;
            var stretch = isFinalLeg ? CruiseToAverageRatio : 1.0;
            // Duration is distance over top speed, multiplied by the stretch on the final leg.
            legs.Add(new Leg(delta, stretch * delta.Length / topSpeed, isFinalLeg));
        }
        return legs;
    }

    private readonly record struct Leg(ScreenOffset Delta, double Seconds, bool IsFinal);

    private static IReadOnlyList<ScreenOffset> WithoutConsecutiveDuplicates(IReadOnlyList<ScreenOffset> points)
    {
        // Requires at least one point, since an empty list throws here. Only neighbours are
        // compared, so A, A, B, A becomes A, B, A.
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
    /// <summary>
    /// Starts equal to Origin; only members of this type can change it.
    /// </summary>
    public int Target { get; private set; } = originPosition;
}

/// <summary>
/// The flipbook pages laid out in apparent screen positions: the origin at zero, every page touching
/// the one behind it.
/// </summary>
internal sealed class DesktopSwitchGlidePath(int originPosition, ScreenSize screen)
{
    private readonly double _screenWidth = screen.Width;
    private readonly double _screenHeight = screen.Height;
    /// <summary>
    /// Lists every step in order, revisits included, starting with the origin at zero.
    /// </summary>
    private readonly List<ScreenOffset> _placements = [new(0, 0)];
    private readonly Dictionary<int, ScreenOffset> _placementByPosition = new() { [originPosition] = new(0, 0) };

    public IReadOnlyList<ScreenOffset> Placements => _placements;

    /// <summary>
    /// Throws for a position never reached, as the dictionary indexer does for a missing key.
    /// </summary>
    public ScreenOffset PlacementOf(int position) => _placementByPosition[position];

    public void ExtendTo(Direction direction, int position)
    {
        // Each placement is one full screen from the previous one, so pages touch. Example: on a
        // 1920 by 1080 screen, Right then Down gives (1920, 0) then (1920, 1080).
        var placement = _placements[^1].Plus(ExtentOf(direction));
        _placements.Add(placement);
        // TryAdd keeps a position's first placement, so returning to a desktop appends a new
        // placement to the path while PlacementOf still reports where that desktop was first laid.
        _placementByPosition.TryAdd(position, placement);
    }

    /// <summary>
    /// Any other direction value adds a zero offset, producing a placement equal to the previous
    /// one.
    /// </summary>
    private ScreenOffset ExtentOf(Direction direction) => direction switch
    {
        Direction.Left => new ScreenOffset(-_screenWidth, 0),
        Direction.Right => new ScreenOffset(_screenWidth, 0),
        Direction.Up => new ScreenOffset(0, -_screenHeight),
        Direction.Down => new ScreenOffset(0, _screenHeight),
        _ => new ScreenOffset(0, 0)
    };
}
