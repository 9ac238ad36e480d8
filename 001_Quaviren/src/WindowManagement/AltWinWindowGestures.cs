using System;
using Avalonia.Threading;
using Quaviren.Foundation;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;
using Quaviren.WindowManagement.Dragging;
using Quaviren.WindowManagement.Snapping;
using Quaviren.Input;
using Quaviren.Input.Hooks;

namespace Quaviren.WindowManagement;

/// <summary>
/// Holding Alt+Win and dragging with the left button moves the window under the cursor. Holding Alt+Win and
/// dragging with the right button resizes it from the nearest grip. A left click that does not turn into a drag
/// snaps the window to the cell of it that was clicked. The wheel steps the window's size, and a middle click is
/// held back until its release.
///
/// Tapping Alt+Win alone brings up a picker over the window under the cursor. Moving highlights the cell under the
/// cursor, and a left click inside the window snaps it to that cell. Any left click, a right or middle click, the
/// wheel or any key press dismisses the picker.
/// </summary>
internal sealed partial class AltWinWindowGestures : IDisposable
{
    /// <summary>The unit region that covers the whole work area.</summary>
    private static readonly ScreenRect FillUnitRegion = new(0, 0, 1, 1);

    private readonly Dispatcher _dispatcher = Dispatcher.UIThread;
    private readonly MouseHook _hook;
    private readonly AltWinTap _tap;
    private readonly Func<bool> _gesturesAllowed;
    private readonly SnapZoneOverlay _snapZones = new();
    private readonly CoalescingThrottle _resizeThrottle = new(ResizeInterval);

    /// <summary>A left press that went down with Alt+Win and has not yet been resolved.</summary>
    private LeftPress? _leftPress;

    /// <summary>A window that is currently being moved or resized, null when none.</summary>
    private WindowDrag? _drag;

    /// <summary>A middle click held back until the middle button is released.</summary>
    private Action? _pendingMiddleClick;

    /// <summary>Movement this far from where the button went down counts as a drag rather than a click.</summary>
    private const double ClickDragThreshold = 5;

    /// <summary>
    /// The picker brought up by tapping Alt+Win. Null while none is shown.
    /// </summary>
    private SnapPicker? _snapPicker;

    public AltWinWindowGestures(Func<bool> gesturesAllowed)
    {
        _gesturesAllowed = gesturesAllowed;
        _tap = new AltWinTap(OnAltWinTapped, OnAnyKeyPressed);
        // The hook is created last so that a mouse event arriving right away finds the tap
        // detector already set.
        _hook = new MouseHook(OnMouseEvent);
    }

    /// <summary>
    /// While the picker waits, input goes to it instead. A click lands in a cell or dismisses the picker.
    /// Otherwise the event flows into the gesture state.
    /// </summary>
    private bool OnMouseEvent(MouseEvent it) => _snapPicker is { } picker ? HandlePicker(picker, it) : HandleGesture(it);

    private bool HandleGesture(MouseEvent it) => it.Action switch
    {
        MouseAction.Moved             => ContinueGesture(it.Position),
        MouseAction.LeftButtonPressed => ArmLeftPress(it.Position),
        MouseAction.RightButtonPressed => TryBeginResize(it.Position),
        MouseAction.LeftButtonReleased  => ReleaseLeftPress(it.Position),
        MouseAction.RightButtonReleased => EndDrag<WindowResizeDrag>(it.Position),
        MouseAction.MiddleButtonPressed => ArmMiddleClick(it.Position),
        MouseAction.MiddleButtonReleased => FireMiddleClick(),
        MouseAction.WheelForward         => TryStepSize(it.Position, reverse: true),
        MouseAction.WheelBack            => TryStepSize(it.Position, reverse: false),

        _ => false,
    };

    private void OnAltWinTapped()
    {
        // The check for allowed gestures runs first, so no window lookup happens while gestures
        // are off.
        if (!_gesturesAllowed() ||
            ManagedWindow.MovableAt(MouseCursor.Position) is not { } window)
        {
            // A tap with no movable window under the cursor still clears any picker already shown.
            DismissPicker();
            return;
        }

        var windowRect = window.Bounds;
        // Computed once at tap time. The picker keeps this region even if the window changes state
        // while it waits.
        var centreRegion = CentreCellRegion(window, windowRect);
        _snapPicker = new SnapPicker(window, windowRect, centreRegion);
        // No cell glows yet because the cursor has not moved since the tap.
        _snapZones.ShowOver(windowRect, centreCell: null, highlight: centreRegion);
    }

    /// <summary>
    /// The region the centre cell stands for. A window that already fills the work area of its monitor gets the
    /// centred floating region, any other window the whole work area.
    /// </summary>
    private static ScreenRect CentreCellRegion(ManagedWindow window, ScreenRect windowRect) =>
        window.Fills(VirtualScreen.Current().MonitorOf(windowRect).WorkArea)
            ? ManagedWindow.CenteredFloatingUnitRegion
            : FillUnitRegion;

    /// <summary>Any key going down dismisses the picker.</summary>
    private void OnAnyKeyPressed()
    {
        if (_snapPicker is not null)
            DismissPicker();
    }

    /// <summary>
    /// The picker waits for a click into a cell. Moving updates the glowing cell, a left press picks,
    /// and other presses and the wheel dismiss the picker.
    /// </summary>
    private bool HandlePicker(SnapPicker picker, MouseEvent it)
    {
        switch (it.Action)
        {
            case MouseAction.Moved:
                // Outside the window rectangle no cell glows, but the overlay stays up with the
                // centre region highlighted.
                _snapZones.ShowOver(picker.Rect, picker.Rect.Contains(it.Position) ? ClickSnap.For(picker.Rect, it.Position) : null, picker.CentreRegion);
                return false;

            case MouseAction.LeftButtonPressed:
                return PickFromClick(picker, it.Position);

            case MouseAction.RightButtonPressed
              or MouseAction.MiddleButtonPressed
              or MouseAction.WheelForward
              or MouseAction.WheelBack:
                DismissPicker();
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// Any left press dismisses the picker. A press inside the window's rectangle snaps the window to the clicked
    /// cell and is swallowed. A press outside passes through to whatever is under the cursor.
    /// Snapping defers like the other gestures.
    /// </summary>
    private bool PickFromClick(SnapPicker picker, ScreenPoint cursor)
    {
        // The picker is dismissed before the bounds test, so a press outside the window still
        // closes it.
        DismissPicker();

        if (!picker.Rect.Contains(cursor))
            return false;

        // The snap uses the rectangle captured when the picker opened, not the window's current
        // bounds.
        Defer(() => SnapToClickedRegion(picker.Window, picker.Rect, cursor));
        return true;
    }

    private void DismissPicker()
    {
        _snapPicker = null;
        _snapZones.Hide();
    }

    /// <summary>
    /// Arms a left click on the window under the cursor unless the click lands somewhere its actions
    /// do not belong. If it turns out to be part of a drag,
    /// it becomes a window move. Resolved on release. If it stays a click, where it lands decides.
    /// </summary>
    private bool ArmLeftPress(ScreenPoint cursor)
    {
        if (GestureTargetAt(cursor) is not { } window)
            return false;

        _leftPress = new LeftPress(window, cursor);
        // Marks the tap as used so that releasing Alt+Win after this press does not open the
        // picker.
        _tap.MarkUsedByMouse();
        return true;
    }

    /// <summary>
    /// Ends a move drag at the cursor. A press that stayed a click snaps the window to the cell of it
    /// that was clicked. Either way the release is swallowed.
    /// </summary>
    private bool ReleaseLeftPress(ScreenPoint cursor)
    {
        // The move drag is checked first. Once a press became a drag, _leftPress is already null.
        if (_drag is WindowMoveDrag move)
        {
            _drag = null;
            SettleDrag(move, cursor);
            return true;
        }

        if (_leftPress is not { } press)
            return false;

        _leftPress = null;
        // The grid is the window's bounds at release time, and the cell is taken from where the
        // press went down rather than where it was released.
        Defer(() => SnapToClickedRegion(press.Window, press.Window.Bounds, press.Origin));
        return true;
    }

    /// <summary>
    /// A click on a cell: the window goes to that cell in the work area of the monitor it was clicked on. A click on
    /// the cell that fills the work area centres a window that already fills it instead.
    /// </summary>
    private static void SnapToClickedRegion(ManagedWindow window, ScreenRect gridRect, ScreenPoint click)
    {
        var monitor = VirtualScreen.Current().MonitorAt(click);
        var cell = ClickSnap.For(gridRect, click);
        window.SetNormalBounds(
            cell.FillsWorkArea && window.Fills(monitor.WorkArea)
                ? ManagedWindow.CenteredFloatingRectIn(monitor.WorkArea)
                : cell.TargetIn(monitor.WorkArea));
    }

    /// <summary>
    /// Fires a held middle click, swallowing the release so the focused window
    /// never sees a middle button event meant for the gesture.
    /// </summary>
    private bool FireMiddleClick()
    {
        if (_pendingMiddleClick is not { } click)
            return false;

        _pendingMiddleClick = null;
        Defer(click);
        return true;
    }

    /// <summary>
    /// Starts a resize drag on the window under the cursor when the gesture applies there.
    /// The click is swallowed so that the right button does not open that window's context menu.
    /// </summary>
    private bool TryBeginResize(ScreenPoint cursor)
    {
        if (GestureTargetAt(cursor) is not { } window)
            return false;

        _drag = ResizeDragFor(window, cursor);
        _tap.MarkUsedByMouse();
        return true;
    }
    
    /// <summary>
    /// Refuses a new gesture while a drag or an unresolved left press is active. A second button
    /// cannot start a competing gesture.
    /// </summary>
    private ManagedWindow? GestureTargetAt(ScreenPoint cursor) =>
        _drag is null && _leftPress is null && _gesturesAllowed() && AltWinHeld
            ? ManagedWindow.MovableAt(cursor)
            : null;

    /// <summary>
    /// A move drag for a window that has not moved yet. A maximized one is restored first, to the rectangle
    /// it would restore to under the cursor, and then carried along at that size.
    /// </summary>
    private WindowMoveDrag MoveDragFor(ManagedWindow window, ScreenPoint cursor)
    {
        if (!window.IsMaximized)
            return new WindowMoveDrag(window, window.Bounds.TopLeft - cursor);

        // The offset comes from the restored rectangle computed now. It does not wait for the
        // deferred restore, so the drag starts consistent with the size the window is about to
        // get.
        var restored = window.RestoredRectUnder(cursor);
        // Posted before any FollowTo of this drag. Posts at the same priority run in order, so the
        // restore lands first.
        Defer(() => window.SetNormalBounds(restored));
        return new WindowMoveDrag(window, restored.TopLeft - cursor);
    }
    
    private WindowResizeDrag ResizeDragFor(ManagedWindow window, ScreenPoint cursor)
    {
        var grip = ResizeGrip.Nearest(window.Bounds, cursor);

        if (!window.IsMaximized)
            return new WindowResizeDrag(window, grip, window.Bounds, cursor);

        // A maximized window becomes a normal window covering its monitor's work area. The resize
        // then starts from the size the user sees.
        var unmaximizedInPlace = VirtualScreen.Current().MonitorOf(window.Bounds).WorkArea;
        Defer(() => window.SetNormalBounds(unmaximizedInPlace));
        return new WindowResizeDrag(window, grip, unmaximizedInPlace, cursor);
    }

    /// <summary>
    /// A left press that travels past the click threshold becomes a move drag, and a drag in progress
    /// follows the cursor. Movement is never swallowed.
    /// </summary>
    private bool ContinueGesture(ScreenPoint cursor)
    {
        // A press becomes a drag only while no drag is active.
        if (_drag is null && _leftPress is { } press && DraggedPastClickThreshold(press.Origin, cursor))
        {
            _leftPress = null;
            // The drag is anchored at the press origin, not the current cursor. This way the grab
            // point on the window stays under the cursor after the threshold jump.
            _drag = MoveDragFor(press.Window, press.Origin);
        }

        if (_drag is { } drag)
            FollowDrag(drag, cursor);

        // Movement always passes through so the cursor keeps moving normally.
        return false;
    }

    /// <summary>Sizes are throttled, moves are deferred on every message.</summary>
    private void FollowDrag(WindowDrag drag, ScreenPoint cursor)
    {
        // Resizes are throttled because each one makes the window re-lay out. Moves are cheap
        // enough to post every time.
        if (drag is WindowResizeDrag)
            _resizeThrottle.Run(() => drag.FollowTo(cursor));
        else
            Defer(() => drag.FollowTo(cursor));
    }

    /// <summary>Applies the final position, flushing a pending throttled resize.</summary>
    private void SettleDrag(WindowDrag drag, ScreenPoint cursor)
    {
        if (drag is WindowResizeDrag)
            _resizeThrottle.Flush(() => drag.FollowTo(cursor));
        else
            Defer(() => drag.FollowTo(cursor));
    }

    /// <summary>A press that travels at least this far becomes a drag, a smaller trembling of the hand still counts as a click.</summary>
    private static bool DraggedPastClickThreshold(ScreenPoint origin, ScreenPoint cursor) =>
        (cursor - origin).Length >= ClickDragThreshold;

    /// <summary>Ends a drag of the given kind if one is in progress.</summary>
    private bool EndDrag<TDrag>(ScreenPoint cursor) where TDrag : WindowDrag
    {
        if (_drag is not TDrag drag)
            return false;

        _drag = null;
        SettleDrag(drag, cursor);
        return true;
    }

    /// <summary>Queues a change on the UI thread so it runs after the hook callback has returned.</summary>
    private void Defer(Action change) => _dispatcher.Post(change, default(DispatcherPriority));

    /// <summary>True while Alt is held and either Win key is down with it.</summary>
    private static bool AltWinHeld => KeyState.IsDown(ModifierKey.Menu) && (KeyState.IsDown(ModifierKey.LWin) || KeyState.IsDown(ModifierKey.RWin));

    /// <summary>True while Ctrl is held as well.</summary>
    private static bool CtrlAlsoHeld => KeyState.IsDown(ModifierKey.Control);

    /// <summary>Releases the hooks, the overlay and the resize throttle.</summary>
    public void Dispose()
    {
        // The hook goes first so that no mouse event reaches the overlay or throttle after they
        // are disposed.
        _hook.Dispose();
        _tap.Dispose();
        _snapZones.Dispose();
        _resizeThrottle.Dispose();
    }

    /// <summary>The window a left press went down on and where it went down.</summary>
    private readonly record struct LeftPress(ManagedWindow Window, ScreenPoint Origin);


    /// <summary>
    /// 50 ms allows at most 20 resize steps a second while dragging.
    /// </summary>
    private static readonly TimeSpan ResizeInterval = TimeSpan.FromMilliseconds(50);
}
