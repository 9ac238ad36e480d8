using System.Collections.Generic;
using System.Linq;
using Compze.Internals.Logging;
using Quaviren.Desktops;
using Quaviren.Foundation;
using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Input;
using Quaviren.Overlay.Interaction;
using Quaviren.Windowing;

namespace Quaviren.Overlay.Individual;

/// <summary>
/// A drag gesture's full state: Idle → Pressed → Dragging AND its release.
/// A press with no motion is a click that navigates to the
/// pressed desktop; a drag moves windows between the panels of the
/// <see cref="Surface" />. A release with no real drop settles back onto the
/// source panel and commits nothing. The OS owns the pointer; this class is
/// told, never asks.
/// </summary>
internal sealed partial class DragGesture
{
    private enum Phase
    {
        Idle,
        Pressed,
        Dragging,
    }

    /// <summary>Per-class logger.</summary>
    private static readonly ILogger Log = CompzeLogger.For<DragGesture>();

    private readonly Surface _surface;
    private readonly VirtualScreen _screen;
    private readonly System.Action<Desktop> _activate;
    /// <summary>
    /// Where every COMPLETED drag is routed: it returns the pending drop whose
    /// outcome the surface settles onto.
    /// </summary>
    private readonly System.Func<DesktopDrop, PendingDrop> _drop;
    /// <summary>
    /// Read once per gesture, so a system drag-threshold change only affects gestures created
    /// afterwards.
    /// </summary>
    private readonly int _thresholdX = Native.DragThresholdX;
    private readonly int _thresholdY = Native.DragThresholdY;

    private Phase _phase = Phase.Idle;
    private OverlayPoint _origin;
    private DesktopMonitorPreview? _source;
    /// <summary>
    /// Which windows the gesture rides — resolved once when the drag begins.
    /// Plain press on a panel: the monitor's whole panel.
    /// </summary>
    private DragUnit? _unit;
    /// <summary>
    /// LATCHED ONCE at drag BEGIN from the Ctrl key state — a
    /// mid-drag tap must not flip what the drag MEANS. Only honored where the
    /// unit allows a swap (there is no swap for one window).
    /// </summary>
    private bool _swap;

    public DragGesture(Surface surface, VirtualScreen screen, System.Action<Desktop> activate,
        System.Func<DesktopDrop, PendingDrop> drop)
    {
        _surface = surface;
        _screen = screen;
        _activate = activate;
        _drop = drop;
    }

    /// <summary>
    /// Grab — <b>possession</b>: the gesture arms on the panel
    /// under the cursor whether or not a window is there. A press with no
    /// panel at all (a gap or the desktop backdrop) arms nothing. Returns
    /// whether the gesture is armed, so the caller knows to TAKE the pointer.
    /// </summary>
    public bool Press(OverlayPoint p)
    {
        _source = _surface.PreviewAt(p);

        // A press over a gap leaves the phase Idle, so a following Move or Release does nothing.
        _phase = _source == null ? Phase.Idle : Phase.Pressed;
        _origin = p;
        return _source != null;
    }

    /// <summary>
    /// Cursor motion. A press with no motion is a CLICK (navigate on
    /// release); crossing the threshold BEGINS a drag of the window under
    /// the grab.
    /// </summary>
    public void Move(OverlayPoint p)
    {
        if (_source == null)
        {
            return;
        }

        if (_phase == Phase.Pressed)
        {
            // Both axes must stay under their thresholds; moving past either one begins the drag.
            if (WithinDragThreshold(p))
            {
                return;
            }

            _phase = Phase.Dragging;

            // The unit is RESOLVED ONCE at drag begin from the modifier keys
            // and LATCHED: a mid-drag modifier tap never changes what the drag
            // means, and Ctrl is swap only where the unit allows one.
            _unit = ResolveUnit(_source);
            // Ctrl is read exactly once here, so later Ctrl changes do not alter the drag.
            _swap = _unit.AllowsSwap && KeyState.IsDown(ModifierKey.Control);

            // Edge-triggered: the drag BEGIN is logged once, not per motion tick.
            Log.Info($"drag BEGIN: source desktop={_source.Desktop.Index} unit={_unit.Label} swap={_swap}");

            // The drag starts from the press point, not from where the threshold was crossed, so
            // the panel jumps to follow the cursor's full offset.
            _surface.BeginDrag(_source, _unit, _origin);
        }

        DesktopMonitorPreview? target = _surface.PreviewAt(p);
        // A null settle target means the panel previews a settle-back, matching what Release would
        // do at this point.
        DesktopMonitorPreview? settleTarget = target != null && IsRealDrop(_source, _origin, target, p)
            ? target
            : null;

        // The offset is measured from the press point, not the last motion tick, so it never
        // accumulates error.
        _surface.DragMove(_source,
            new OverlayPoint(p.X - _origin.X, p.Y - _origin.Y), settleTarget);
    }

    /// <summary>
    /// The unit for a NEW drag, latched once — the single source
    /// of truth the rest of the gesture follows (Ctrl-swap, the drag-end
    /// riders). Alt on a window rides that window's owner group; everything
    /// else rides the monitor's whole panel.
    /// </summary>
    private DragUnit ResolveUnit(DesktopMonitorPreview source)
    {
        // Alt over an empty part of the panel falls through to a whole-panel drag rather than
        // arming nothing.
        if (KeyState.IsDown(ModifierKey.Menu))
        {
            ManagedWindow? grabbed = source.WindowAt(_origin);
            if (grabbed != null)
            {
                return new SingleWindowDrag(OwnerGroupOf(source, grabbed));
            }
        }

        return new MonitorPanelDrag();
    }

    /// <summary>The grabbed window and every window of its desktop that shares its root owner.</summary>
    private static IReadOnlyList<ManagedWindow> OwnerGroupOf(DesktopMonitorPreview preview, ManagedWindow grabbed)
    {
        Window owner = grabbed.RootOwner;
        // Searches the whole desktop, not only this panel, so owned windows on other monitors ride
        // too.
        return preview.Desktop.Windows().Where(it => it.RootOwner.Equals(owner)).ToList();
    }

    /// <summary>A release: a plain click navigates; a completed drag settles.</summary>
    public bool Release(OverlayPoint p)
    {
        // State is copied and reset before the callbacks, so a re-entrant press during activate or
        // drop starts from Idle.
        Phase phase = _phase;
        DesktopMonitorPreview? source = _source;
        OverlayPoint origin = _origin;
        DragUnit? draggedUnit = _unit;
        _phase = Phase.Idle;
        _source = null;

        if (source == null)
        {
            return false;
        }

        // Still Pressed means the threshold was never crossed: a click, even if the cursor wiggled
        // a little.
        if (phase == Phase.Pressed)
        {
            // A click: jump to this desktop.
            Log.Info($"click: desktop={source.Desktop.Index}");

            _activate(source.Desktop);
            return true;
        }

        // Reaching here means the phase was Dragging, which always set the unit in Move.
        DragUnit unit = draggedUnit!;
        DesktopMonitorPreview? target = _surface.PreviewAt(p);
        OverlayPoint adjustment = new OverlayPoint(p.X - origin.X, p.Y - origin.Y);

        if (target != null && IsRealDrop(source, origin, target, p))
        {
            // The DROP: logs where it landed, the unit and whether it swaps,
            // so a wrong move is reconstructible with no debugger.
            Log.Info($"drop: {source.Desktop.Index}->{target.Desktop.Index} unit={unit.Label} swap={_swap}");

            // The consumer returns the outcome the surface animates toward and the commit it runs
            // when the settle ends.
            PendingDrop pending = _drop(new DesktopDrop(
                source.Desktop, target.Desktop,
                source.ScreenPointAt(origin), target.ScreenPointAt(p),
                unit, _swap));

            _surface.SettleDrop(source, target, pending.Outcome, adjustment, pending.Commit);
        }
        else
        {
            // NO REAL DROP: settle back onto the SOURCE, which COMMITS
            // NOTHING. This logs the refusal so a desktop that refuses a
            // move is reconstructible.
            Log.Info($"settle-back: desktop={source.Desktop.Index} (no real drop) unit={unit.Label}");

            _surface.SettleBack(source, adjustment);
        }

        return true;
    }

    /// <summary>
    /// Canceled mid-drag (capture lost): end the drag and navigate nowhere.
    /// Not routed through the consumer: a cancel is not a completed drop, so
    /// there is nothing to commit.
    /// </summary>
    public void Cancel()
    {
        // A cancel while only Pressed just disarms; no drag began, so there is nothing to end and
        // no click fires.
        bool wasDragging = _phase == Phase.Dragging;
        DesktopMonitorPreview? source = _source;
        _phase = Phase.Idle;
        _source = null;

        if (wasDragging && source != null)
        {
            // A drag in flight lost its cursor (capture taken).
            Log.Info($"cancel (capture lost): desktop={source.Desktop.Index}");

            _surface.EndDrag(source);
        }
    }

    /// <summary>
    /// A drop settles only on ACTUAL movement: a different
    /// desktop is always movement; the SAME desktop is movement only when
    /// the cursor crossed a monitor boundary inside that panel (a drag that
    /// stays on its own monitor is a no-op).
    /// </summary>
    private bool IsRealDrop(DesktopMonitorPreview source, OverlayPoint origin,
        DesktopMonitorPreview target, OverlayPoint releasePoint)
    {
        if (target.Desktop.Id != source.Desktop.Id)
        {
            return true;
        }

        // Same desktop: a real drop only when the grab and release points sit over different
        // monitors, e.g. panel moved from monitor 1 to monitor 2 of desktop 3.
        return MonitorUnder(source, origin) != MonitorUnder(target, releasePoint);
    }

    /// <summary>
    /// Strict less-than: a move of exactly the threshold, e.g. 4 pixels when the system threshold
    /// is 4, begins a drag.
    /// </summary>
    private bool WithinDragThreshold(OverlayPoint p)
        => System.Math.Abs(p.X - _origin.X) < _thresholdX
           && System.Math.Abs(p.Y - _origin.Y) < _thresholdY;

    /// <summary>
    /// OS constants that have no other seam: <c>GetSystemMetrics</c> is a
    /// pure query with no state.
    /// </summary>
    [AntiCorruptionLayer]
    private static class Native
    {
        public static int DragThresholdX => Vanara.PInvoke.User32.GetSystemMetrics(Vanara.PInvoke.User32.SystemMetric.SM_CXDRAG);
        public static int DragThresholdY => Vanara.PInvoke.User32.GetSystemMetrics(Vanara.PInvoke.User32.SystemMetric.SM_CYDRAG);
    }
}
