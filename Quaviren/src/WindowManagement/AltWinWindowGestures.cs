using System;
using Compze.Internals.Logging;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Input;
using Quaviren.Shell;
using Quaviren.WindowManagement.Dragging;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Resizable;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.Input.Injection;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowManagement;

/// <summary>
/// Holding Alt+Win and dragging with the left button moves the window under the cursor. Holding Alt+Win and
/// dragging with the right button resizes it from the nearest grip. A left click that does not turn into a drag
/// snaps the window to the half or quarter of it that was clicked (<see cref="HalvesAndQuartersMap"/>), through the
/// shell's own snap. The wheel steps the window's size, and a middle click is held back until its release.
///
/// Tapping Alt+Win alone brings up a picker over the window under the cursor. Moving highlights the cell under the
/// cursor, and a left click inside the window snaps it to that cell. Any left click, a right or middle click, the
/// wheel or any key press dismisses the picker.
/// </summary>
internal sealed partial class AltWinWindowGestures : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<AltWinWindowGestures>();

    private readonly IUiThread _uiThread;
    private readonly IDisposable _hook;
    private readonly ModifierPairTap _tap;
    private readonly TapSummonedSnapPicker _snapPicker;
    private readonly SnapMap _map = new HalvesAndQuartersMap();
    private readonly DesktopVisibilityChecker _desktopVisibilityChecker;
    private readonly VirtualScreen _virtualScreen;
    private readonly ShellSnap _shellSnap;
    private readonly PhysicallyHeldModifiers _physicallyHeldModifiers;
    private readonly WindowRegistry _windowRegistry;
    private readonly CoalescingThrottle _resizeThrottle;
    private readonly PressArmedAction _middleClick = new();
    private bool _shutDown;

    /// <summary>A left press that went down with Alt+Win and has not yet been resolved.</summary>
    private LeftPress? _leftPress;

    /// <summary>A window that is currently being moved or resized, null when none.</summary>
    private WindowDrag? _drag;

    /// <summary>Movement this far from where the button went down counts as a drag rather than a click.</summary>
    private const double ClickDragThreshold = 5;

    public AltWinWindowGestures(
        DesktopVisibilityChecker desktopVisibilityChecker,
        VirtualScreen virtualScreen,
        InputHookThread inputHookThread,
        ILowLevelInputHooks inputHooks,
        IInputInjector inputInjector,
        ShellSnap shellSnap,
        PhysicallyHeldModifiers physicallyHeldModifiers,
        WindowRegistry windowRegistry,
        ISnapZoneOverlayFactory snapZoneOverlayFactory,
        IUiThread uiThread)
    {
        _uiThread = uiThread;
        _desktopVisibilityChecker = desktopVisibilityChecker;
        _virtualScreen = virtualScreen;
        _shellSnap = shellSnap;
        _physicallyHeldModifiers = physicallyHeldModifiers;
        _windowRegistry = windowRegistry;
        _resizeThrottle = new CoalescingThrottle(uiThread, ResizeInterval);
        _snapPicker = new TapSummonedSnapPicker(_map, desktopVisibilityChecker, shellSnap, windowRegistry, snapZoneOverlayFactory, uiThread);
        // Alt on its own arms the window menu on release, so the tap masks it once both keys are
        // down.
        _tap = new ModifierPairTap(
            firstModifier: ChordModifier.Alt,
            secondModifier: ChordModifier.Windows,
            maskMenuArming: true,
            onTapped: _snapPicker.Summon,
            onAnyKeyPressed: _snapPicker.Dismiss,
            onAnyKeyReleased: shellSnap.NotifyKeyReleased,
            inputHookThread: inputHookThread,
            inputHooks: inputHooks,
            injector: inputInjector);
        // The hook is created last so that a mouse event arriving right away finds the tap
        // detector already set.
        _hook = inputHooks.InstallMouseHook(inputHookThread, OnMouseEvent);
    }

    /// <summary>
    /// While the picker waits, input goes to it instead. A click lands in a cell or dismisses the picker.
    /// Otherwise the event flows into the gesture state.
    /// </summary>
    private bool OnMouseEvent(MouseEvent it) =>
        _snapPicker.TryDriveWithMouse(it, out var swallow) ? swallow : HandleGesture(it);

    private bool HandleGesture(MouseEvent it) => it.Action switch
    {
        MouseAction.Moved             => ContinueGesture(it.Position),
        MouseAction.LeftButtonPressed => ArmLeftPress(it.Position),
        MouseAction.RightButtonPressed => TryBeginResize(it.Position),
        MouseAction.LeftButtonReleased  => ReleaseLeftPress(it.Position),
        MouseAction.RightButtonReleased => EndDrag<WindowResizeDrag>(it.Position),
        MouseAction.MiddleButtonPressed => ArmMiddleClick(it.Position),
        MouseAction.MiddleButtonReleased => FireMiddleClick(),
        MouseAction.WheelForward         => TryStepSize(it.Position, grow: true),
        MouseAction.WheelBack            => TryStepSize(it.Position, grow: false),

        _ => false,
    };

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
        // press went down rather than where it was released. The shell performs the snap once the
        // chord is let go.
        if (_map.CellAt(press.Window.Bounds, press.Origin) is { TargetZone: { } zone })
            Defer(() => _shellSnap.Request(press.Window, zone));
        return true;
    }

    /// <summary>
    /// Fires a held middle click, swallowing the release so the focused window
    /// never sees a middle button event meant for the gesture.
    /// </summary>
    private bool FireMiddleClick() => _middleClick.FireInto(Defer);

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
        _drag is null && _leftPress is null && !_middleClick.IsArmed
        && _desktopVisibilityChecker.IsRealDesktopOnScreen && _physicallyHeldModifiers.Holds(GestureChord.AltWin)
            ? _windowRegistry.MovableManagedWindowAt(cursor)
            : null;

    /// <summary>
    /// A move drag for a window that has not moved yet. A maximized one is restored first, to the rectangle
    /// it would restore to under the cursor, and then carried along at that size.
    /// </summary>
    private WindowMoveDrag MoveDragFor(ManagedWindow window, ScreenPoint cursor)
    {
        if (!window.IsMaximized)
            return new WindowMoveDrag(window, window.Bounds.TopLeft - cursor, _virtualScreen.Bounds);

        // The offset comes from the restored rectangle computed now. It does not wait for the
        // deferred restore, so the drag starts consistent with the size the window is about to
        // get.
        var restored = window.RestoredRectUnder(cursor);
        // Posted before any FollowTo of this drag. Posts at the same priority run in order, so the
        // restore lands first.
        Defer(() => window.SetNormalBounds(restored));
        return new WindowMoveDrag(window, restored.TopLeft - cursor, _virtualScreen.Bounds);
    }
    
    private WindowResizeDrag ResizeDragFor(ManagedWindow window, ScreenPoint cursor)
    {
        var grip = ResizeGrip.Nearest(window.Bounds, cursor);

        if (!window.IsMaximized)
            return new WindowResizeDrag(window, grip, window.Bounds, cursor, _virtualScreen.Bounds);

        // A maximized window becomes a normal window covering its monitor's work area. The resize
        // then starts from the size the user sees.
        var unmaximizedInPlace = _virtualScreen.MonitorOf(window.Bounds).WorkArea;
        Defer(() => window.SetNormalBounds(unmaximizedInPlace));
        return new WindowResizeDrag(window, grip, unmaximizedInPlace, cursor, _virtualScreen.Bounds);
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
    private void Defer(Action change) => _uiThread.Post(change);

    /// <summary>Releases the hooks, the picker and the resize throttle. A second call does nothing.</summary>
    public void Dispose()
    {
        if (_shutDown) return;
        _shutDown = true;
        // The hook goes first so that no mouse event reaches the picker or throttle after they
        // are disposed.
        _hook.Dispose();
        _tap.Dispose();
        _snapPicker.Dispose();
        _resizeThrottle.Dispose();
    }


    /// <summary>
    /// 50 ms allows at most 20 resize steps a second while dragging.
    /// </summary>
    private static readonly TimeSpan ResizeInterval = TimeSpan.FromMilliseconds(50);
}
