using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops;
using Quaviren.Foundation;
using Quaviren.Input;
using Quaviren.Geometry;
using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Overlay.Interaction;
using Quaviren.Windowing;
using Vanara.PInvoke;

namespace Quaviren.Overlay.Stitched;

/// <summary>
/// The preview of one desktop, drawn from the shared mirror cache over its screen region.
/// </summary>
internal sealed class DesktopPreview : DesktopRegionPreview
{
    public DesktopPreview(DesktopMonitorMirrorCache cache, Desktop desktop, ScreenRect source, double cornerRadius)
        : base(new DesktopRegionVisual(cache, source, desktop.Monitors, desktop.IsCurrent, cornerRadius, desktop.Label.Caption),
            desktop, source)
    {
    }
}

/// <summary>
/// Type-to-search over the desktops: the query typed so far is shown on the surface and
/// keyboard focus follows the first desktop matching it.
/// </summary>
internal sealed class DesktopSearch
{
    private readonly Surface _surface;
    private readonly KeyboardNavigation _keyboard;
    private string _query = "";

    public DesktopSearch(Surface surface, KeyboardNavigation keyboard)
    {
        _surface = surface;
        _keyboard = keyboard;
    }

    /// <summary>
    /// Search counts as active only while the query is non-empty.
    /// </summary>
    public bool IsActive => _query.Length > 0;

    /// <summary>Appends printable text to the query; returns false for anything else.</summary>
    public bool Type(string text)
    {
        if (!IsPrintable(text))
            return false;

        _query += text;
        Apply();
        return true;
    }

    public void Backspace()
    {
        // Called only while IsActive from the window's key handler; an empty query would make
        // Substring throw.
        _query = _query.Substring(0, _query.Length - 1);
        Apply();
    }

    public void Cancel()
    {
        _query = "";
        Apply();
    }

    /// <summary>Drops the query without moving the focus.</summary>
    public void Abandon()
    {
        if (_query.Length == 0)
            return;

        _query = "";
        // Hides the query without calling Apply, so the focus stays where it is.
        _surface.HideSearch();
    }

    private void Apply()
    {
        // An emptied query ends the search and puts the focus back on the current desktop.
        if (_query.Length == 0)
        {
            _surface.HideSearch();
            _keyboard.FocusCurrent();
            return;
        }

        _surface.ShowSearch(_query);
        _keyboard.FocusFirstMatching(_query);
    }

    /// <summary>
    /// Only the first character is checked: control characters below space, such as backspace or
    /// escape, are refused.
    /// </summary>
    private static bool IsPrintable(string text) => text.Length > 0 && text[0] >= ' ';
}

/// <summary>
/// What the overlay's keyboard can do — moving the focus between previews, activating the
/// focused desktop, and focusing search matches.
/// </summary>
internal sealed class KeyboardNavigation
{
    private readonly Surface _surface;
    private readonly GridShape _shape;
    private readonly bool _wrap;
    private readonly Action<Desktop> _activate;

    /// <summary>Index of the preview that has keyboard focus.</summary>
    private int _focusedIndex;

    public KeyboardNavigation(Surface surface, GridShape shape, bool wrap, Action<Desktop> activate)
    {
        _surface = surface;
        _shape = shape;
        _wrap = wrap;
        _activate = activate;
    }

    /// <summary>Puts keyboard focus on the current desktop.</summary>
    public void FocusCurrent() => Focus(CurrentIndex());

    /// <summary>
    /// Puts keyboard focus on the current desktop, fading its focus ring in.
    /// </summary>
    public void FadeInCurrent()
    {
        _focusedIndex = CurrentIndex();
        _surface.FadeInFocus(FocusedPreview());
    }

    /// <summary>Focuses the first desktop whose label matches the query, see
    /// <see cref="DesktopLabel.Matches"/>; with no match, the current desktop.</summary>
    public void FocusFirstMatching(string query)
    {
        var preview = _surface.Previews.FirstOrDefault(p => p.Desktop.Label.Matches(query));
        // A preview's desktop zero-based index is used as the preview index, so previews must be
        // held in desktop order.
        Focus(preview?.Desktop.ZeroBasedIndex ?? CurrentIndex());
    }

    public void ActivateFocused() => _activate(FocusedPreview().Desktop);

    /// <summary>Shows the focus on the preview at <paramref name="index"/>, every time,
    /// also when it already had it.</summary>
    private void Focus(int index)
    {
        _focusedIndex = index;

        _surface.ShowFocus(FocusedPreview());
    }

    private DesktopPreview FocusedPreview() => _surface.Previews[_focusedIndex];

    private int CurrentIndex() =>
        _surface.Previews.First(p => p.Desktop.IsCurrent).Desktop.ZeroBasedIndex;
}

/// <summary>
/// The press → move → release gesture over the previews a <see cref="Surface"/> holds.
/// A press that never moves past the system drag threshold is a click and activates the
/// pressed desktop. Past the threshold it becomes a drag of a whole desktop, a monitor's
/// panel (SHIFT) or one window with its owned windows (ALT). A release onto a real target
/// records a pending drop and lets the surface settle it; anything else settles back.
/// </summary>
internal sealed partial class DragGesture
{
    private enum Phase { Idle, Pressed, Dragging }
    private static readonly ILogger Log = CompzeLogger.For<DragGesture>();

    /// <summary>The system's drag threshold: a drag starts once the pointer has moved this far.</summary>
    [AntiCorruptionLayer]
    private static class Native
    {
        public static int DragThresholdX => User32.GetSystemMetrics(User32.SystemMetric.SM_CXDRAG);
        public static int DragThresholdY => User32.GetSystemMetrics(User32.SystemMetric.SM_CYDRAG);
    }

    private readonly Surface _surface;
    private readonly VirtualScreen _screen;
    private readonly Action<Desktop> _activate;
    private readonly Func<DesktopDrop, PendingDrop> _drop;

    private readonly int _thresholdX = Native.DragThresholdX;
    private readonly int _thresholdY = Native.DragThresholdY;

    private Phase _phase = Phase.Idle;
    private OverlayPoint _origin;
    private DesktopPreview? _source;
    /// <summary>
    /// Assigned only when a press becomes a drag; it is read only in the dragging phase.
    /// </summary>
    private DragUnit _unit = null!;
    private bool _swap;

    public DragGesture(Surface surface, VirtualScreen screen,
        Action<Desktop> activate, Func<DesktopDrop, PendingDrop> drop)
    {
        _surface = surface;
        _screen = screen;
        _activate = activate;
        _drop = drop;
    }

    /// <summary>Starts the gesture when the press is over a preview; returns whether it is.</summary>
    public bool Press(OverlayPoint p)
    {
        _source = _surface.PreviewAt(p);
        _phase = _source is null ? Phase.Idle : Phase.Pressed;
        _origin = p;
        return _source is not null;
    }

    public void Move(OverlayPoint p)
    {
        if (_source is null) return;

        // The drag starts once either axis reaches its threshold: with 4 × 4 a move of 4 pixels on
        // one axis alone is enough.
        bool WithinDragThreshold() =>
            Math.Abs(p.X - _origin.X) < _thresholdX &&
            Math.Abs(p.Y - _origin.Y) < _thresholdY;

        if (_phase == Phase.Pressed)
        {
            if (WithinDragThreshold())
                return;

            _phase = Phase.Dragging;
            // The unit and the swap modifier are read once at the drag's start, so changing keys
            // later does not change the drag.
            _unit = ResolveUnit(_source);
            _swap = _unit.AllowsSwap && KeyState.IsDown(ModifierKey.Control);
            Log.Info($"drag BEGIN: source desktop={_source.Desktop.Index} unit={_unit.Label} swap={_swap}");
            _surface.BeginDrag(_source, _unit, _origin);
        }

        var hit = _surface.PreviewAt(p);
        // The surface gets a target only when releasing there would actually drop something.
        var target = hit is not null && IsRealDrop(_unit, _source, _origin, hit, p) ? hit : null;
        _surface.DragMove(_source,
            new OverlayPoint(p.X - _origin.X, p.Y - _origin.Y), target);
    }

    /// <summary>
    /// The unit of this drag, resolved once when the press becomes a drag: ALT over a window
    /// grabs that window with its owner group, SHIFT grabs a monitor's panel, otherwise the
    /// whole desktop is dragged.
    /// </summary>
    private DragUnit ResolveUnit(DesktopPreview source)
    {
        if (KeyState.IsDown(ModifierKey.Menu))
        {
            // With ALT over empty space nothing is grabbed, and the SHIFT or whole-desktop rules
            // decide instead.
            var grabbed = source.WindowAt(_origin);
            if (grabbed is not null)
                return new SingleWindowDrag(OwnerGroupOf(source, grabbed));
        }

        if (KeyState.IsDown(ModifierKey.Shift))
            return new MonitorPanelDrag();

        return new WholeDesktopDrag();
    }

    /// <summary>
    /// Every window of the source desktop that shares the grabbed window's root owner.
    /// </summary>
    private static IReadOnlyList<ManagedWindow> OwnerGroupOf(DesktopPreview preview, ManagedWindow grabbed)
    {
        var owner = grabbed.RootOwner;

        return preview.Desktop.Windows()
            .Where(it => it.RootOwner.Equals(owner))
            .ToList();
    }

    /// <summary>Returns false only when no gesture was in progress; a click activates the
    /// pressed desktop, a drag is dropped or settled back.</summary>
    public bool Release(OverlayPoint p)
    {
        // The state is copied and reset first, so the gesture is idle whatever the activate or
        // drop callbacks do.
        var phase = _phase; var source = _source; var origin = _origin; var unit = _unit;
        _phase = Phase.Idle;
        _source = null;

        if (source is null) return false;

        // A press that never became a drag is a plain click.
        if (phase == Phase.Pressed)
        {
            Log.Info($"click: desktop={source.Desktop.Index}");
            _activate(source.Desktop);
            return true;
        }

        var target = _surface.PreviewAt(p);
        var releaseDelta = new OverlayPoint(p.X - origin.X, p.Y - origin.Y);

        if (target is not null && IsRealDrop(unit, source, origin, target, p))
        {
            Log.Info($"drop: {source.Desktop.Index}->{target.Desktop.Index} unit={unit.Label} swap={_swap} samePreview={ReferenceEquals(target, source)}");
            // The drop is only recorded here; the surface's settle is handed its commit.
            var drop = _drop(new DesktopDrop(source.Desktop, target.Desktop,
                source.ScreenPointAt(origin), target.ScreenPointAt(p), unit, _swap));

            if (ReferenceEquals(target, source))
            {
                // Within the same preview: a move across monitors.
                _surface.SettleMonitorMove(source, drop.Outcome.Target, releaseDelta, drop.Commit);
                return true;
            }

            _surface.SettleDrop(source, target, drop.Outcome, releaseDelta, drop.Commit);
            return true;
        }

        Log.Info($"settle-back: desktop={source.Desktop.Index} (no real drop) unit={unit.Label}");
        _surface.SettleBack(source, releaseDelta);
        return true;
    }

    public void Cancel()
    {
        // Capture lost mid-drag: Release() never runs, so the drag is ended here.
        var wasDragging = _phase == Phase.Dragging;
        var source = _source;
        _phase = Phase.Idle;
        _source = null;
        // A gesture that was only pressed has shown nothing on the surface, so only a real drag is
        // ended.
        if (wasDragging && source is not null)
        {
            Log.Info($"cancel (capture lost): desktop={source.Desktop.Index}");
            _surface.EndDrag(source);
        }
    }

    /// <summary>
    /// Whether releasing here would drop anything: always onto another desktop; within the
    /// same desktop only for a unit that carries a subset of it, and only when the release
    /// lands over another monitor than the press.
    /// </summary>
    private bool IsRealDrop(DragUnit unit, DesktopPreview source, OverlayPoint origin,
        DesktopPreview target, OverlayPoint releasePoint)
    {
        if (target.Desktop.Id != source.Desktop.Id) return true;
        if (!unit.RidesSubset) return false;

        // Same desktop: a subset unit only counts as dropped when press and release fall over
        // different monitors.
        return MonitorUnder(source, origin) != MonitorUnder(target, releasePoint);
    }
}
