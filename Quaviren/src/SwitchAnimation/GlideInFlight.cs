/*
 * Drives one desktop-switch glide from creation to disposal. Toward resolves a route and glide
 * path from the current desktop and picks a subclass: a plain switch, or a carry that takes a
 * foreground window group along. While the glide exists, every global hotkey is suppressed except
 * the group the glide listens to. Slide panels are built lazily per desktop index and placed on
 * the glide path. The motion is planned from the negated panel placements and replanned from the
 * play clock whenever the route is extended.
 */
using System.Diagnostics;
using Compze.Internals.Logging;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Switching;
using Quaviren.Geometry;
using Quaviren.Input.Hotkeys;
using Quaviren.Settings.Animations;
using Quaviren.SwitchAnimation.Composition;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.SwitchAnimation;

internal abstract partial class GlideInFlight : IDisposable
{
    public static GlideInFlight? Toward(
        Direction direction,
        bool wrap,
        ForegroundWindowGroup? carriedGroup,
        IActivityScope switchActivity,
        GlideEquipment equipment)
    {
        int origin = equipment.Desktops.CurrentIndex();
        var route = new DesktopSwitchRoute(origin, equipment.Desktops.Shape);
        // Returns null when the route cannot grow in that direction, so no glide, panels or hotkey
        // suppression are created.
        if (!route.Extend(direction, wrap)) return null;
        var glidePath = new DesktopSwitchGlidePath(origin, equipment.VirtualScreen.Bounds.Size);
        glidePath.ExtendTo(direction, route.Target);
        return carriedGroup is { } group
            ? new WindowCarry(route, glidePath, group, switchActivity, equipment)
            : new PlainSwitch(route, glidePath, switchActivity, equipment);
    }

    private const double TopSpeedFactor = 3.0;

    private readonly DesktopSwitchRoute _route;
    private readonly DesktopSwitchGlidePath _glidePath;
    private readonly DesktopSwitchJourney _journey;
    private readonly IReadOnlyList<Desktops.Desktop> _desktops;
    private readonly DesktopMonitorMirrorCache _mirrorCache;
    private readonly SlideScene _scene;
    private readonly VorticeEX.DirectCompositionEX.CompositionDevice _compositionDevice;
    private readonly WallpaperLayer _wallpaperLayer;
    private readonly ScreenRect _screenBounds;
    private readonly AnimationStyle _slideHorizontal;
    private readonly AnimationStyle _slideVertical;
    private readonly IDisposable _globalHotkeySuppression;
    /// <summary>
    /// Keyed by desktop index, so a desktop the route passes more than once gets a single panel.
    /// </summary>
    private readonly Dictionary<int, SlidePanel> _panels = [];
    /// <summary>
    /// Restarted when motion starts playing and stopped when it is parked; ExtendToward reads its
    /// elapsed time to find which waypoints are still ahead.
    /// </summary>
    private readonly Stopwatch _playClock = new();

    private GlideInFlight(
        DesktopSwitchRoute route,
        DesktopSwitchGlidePath glidePath,
        GlobalHotkeyGroup liveHotkeyGroup,
        IActivityScope switchActivity,
        GlideEquipment equipment)
    {
        _route = route;
        _glidePath = glidePath;
        _desktops = equipment.Desktops.Desktops;
        _journey = equipment.Desktops.BeginSwitchJourney();
        _screenBounds = equipment.VirtualScreen.Bounds;
        _mirrorCache = equipment.MirrorCache;
        _scene = equipment.Scene;
        _compositionDevice = equipment.CompositionDevice;
        _wallpaperLayer = equipment.WallpaperLayer;
        SwitchActivity = switchActivity;
        _slideHorizontal = equipment.Settings.SlideHorizontal;
        _slideVertical = equipment.Settings.SlideVertical;
        // Only the given group stays live: DesktopSwitching for a plain switch, WindowMoving for a
        // carry. The returned handle is released in Dispose.
        _globalHotkeySuppression = equipment.GlobalHotkeys.SuppressAllExcept(liveHotkeyGroup);
        // The waypoints are the negatives of the panel placements, in glide-path order.
        Motion = PlanMotionAlong([.. _glidePath.Placements.Select(it => it.Negated())]);
    }

    public IActivityScope SwitchActivity { get; }
    public GlideMotion Motion { get; private set; }
    private Desktops.Desktop TargetDesktop => _desktops[_route.Target];

    public abstract bool IsCarryingForegroundWindow { get; }

    public void BuildScene()
    {
        EnsurePanel(_route.Origin);
        EnsurePanel(_route.Target);
        RevealCarriedWindow();
    }

    public bool ExtendToward(Direction direction)
    {
        // Later extensions never wrap, unlike the first step in Toward.
        if (!_route.Extend(direction, wrap: false)) return false;
        _glidePath.ExtendTo(direction, _route.Target);
        EnsurePanel(_route.Target);
        // The new plan keeps the waypoints not yet reached and appends the new target. For
        // example, with two waypoints remaining, the array holds three, and its last slot is the
        // negated placement of the newest panel.
        var remainingWaypoints = Motion.RemainingWaypointsAt(_playClock.Elapsed);
        var waypoints = new ScreenOffset[1 + remainingWaypoints.Count];
        var waypointCount = 0;
        foreach (var remainingWaypoint in remainingWaypoints)
            waypoints[waypointCount++] = remainingWaypoint;
        waypoints[waypointCount] = _glidePath.Placements[^1].Negated();
        Motion = PlanMotionAlong(waypoints);
        return true;
    }

    public void MotionNowPlaying() => _playClock.Restart();

    public void MotionParked() => _playClock.Stop();

    public Task WhenSwitchSettled() => _journey.WhenSettled();

    public abstract void FlipToTarget();

    public abstract void RememberDepartureForeground();

    public abstract void HandArrivalForeground();

    public abstract void ConcealCarriedWindow();

    protected abstract void RevealCarriedWindow();

    protected abstract IReadOnlyList<ManagedWindow> WindowsHeldAsideFromPanels { get; }

    private void EnsurePanel(int position)
    {
        // Returns early for an index that already has a panel, so extending the route back onto a
        // visited desktop reuses that panel.
        if (_panels.ContainsKey(position)) return;
        var panel = new SlidePanel(_mirrorCache, _screenBounds, _compositionDevice, _wallpaperLayer);
        _scene.AddPanel(panel);
        _panels[position] = panel;
        // Passes the windows held aside: the carried group for a carry, and an empty list for a
        // plain switch. Aim runs before PlaceAt.
        panel.Aim(_desktops[position], WindowsHeldAsideFromPanels);
        panel.PlaceAt(_glidePath.PlacementOf(position));
    }

    public void ReleasePanels()
    {
        // Each panel is released and removed from the scene before it is disposed. Clearing the
        // dictionary afterwards lets EnsurePanel build fresh panels later.
        foreach (var panel in _panels.Values)
        {
            panel.Release();
            _scene.RemovePanel(panel);
            panel.Dispose();
        }
        _panels.Clear();
    }

    public void Dispose()
    {
        // Stops the clock and tears down the panels first, then lifts the hotkey suppression, and
        // disposes the switch activity last.
        _playClock.Stop();
        ReleasePanels();
        _globalHotkeySuppression.Dispose();
        SwitchActivity.Dispose();
    }

    private sealed class PlainSwitch : GlideInFlight
    {
        public PlainSwitch(
            DesktopSwitchRoute route,
            DesktopSwitchGlidePath glidePath,
            IActivityScope switchActivity,
            GlideEquipment equipment)
            : base(route, glidePath, GlobalHotkeyGroup.DesktopSwitching, switchActivity, equipment) { }

        public override bool IsCarryingForegroundWindow => false;

        public override void FlipToTarget()
        {
            var target = TargetDesktop;
            // The second argument is true only when the target desktop has no windows.
            _journey.AimAt(target, target.Windows().Count == 0);
        }

        public override void RememberDepartureForeground() => _desktops[_route.Origin].RememberDepartureForeground();

        public override void HandArrivalForeground() => TargetDesktop.RestoreArrivalForeground();

        public override void ConcealCarriedWindow() { /* nothing to conceal */ }

        protected override void RevealCarriedWindow() { /* nothing to reveal */ }

        protected override IReadOnlyList<ManagedWindow> WindowsHeldAsideFromPanels => [];
    }

    private sealed class WindowCarry : GlideInFlight
    {
        private readonly ForegroundWindowGroup _group;
        private readonly CarriedWindowMirror _carriedWindowMirror;

        public WindowCarry(
            DesktopSwitchRoute route,
            DesktopSwitchGlidePath glidePath,
            ForegroundWindowGroup group,
            IActivityScope switchActivity,
            GlideEquipment equipment)
            : base(route, glidePath, GlobalHotkeyGroup.WindowMoving, switchActivity, equipment)
        {
            _group = group;
            _carriedWindowMirror = equipment.CarriedWindowMirror;
        }

        public override bool IsCarryingForegroundWindow => true;

        public override void FlipToTarget()
        {
            var target = TargetDesktop;
            // The group's windows are moved onto the target before the journey is aimed. False is
            // passed because the moved windows are on the target at that point.
            target.MoveHere(_group.Windows);
            _journey.AimAt(target, false);
        }

        /// <summary>
        /// A carry records no departure foreground; on arrival, HandArrivalForeground starts
        /// bringing the group's root owner forward instead.
        /// </summary>
        public override void RememberDepartureForeground() { }

        public override void HandArrivalForeground() =>
            WindowForegroundOperations.StartBringToForeground(_group.RootOwner);

        public override void ConcealCarriedWindow()
        {
            // Reverses RevealCarriedWindow: the mirror leaves the scene first and is then cleared.
            _scene.RemoveCarriedWindow(_carriedWindowMirror);
            _carriedWindowMirror.Hide();
        }

        protected override void RevealCarriedWindow()
        {
            // The mirror is filled before it is added to the scene, so the scene receives it
            // already showing the group.
            _carriedWindowMirror.Show(_group.Windows);
            _scene.AddCarriedWindow(_carriedWindowMirror);
        }

        protected override IReadOnlyList<ManagedWindow> WindowsHeldAsideFromPanels => _group.Windows;
    }
}
