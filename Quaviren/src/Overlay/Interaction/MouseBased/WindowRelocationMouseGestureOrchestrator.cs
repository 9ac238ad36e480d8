/*
 * Turns left-button presses, moves and releases over the overlay's desktop previews into a click,
 * a window move within one desktop, or a drag that relocates windows between desktops or monitors.
 * A press on a preview records the origin and whether the Alt+Win or Ctrl+Win modes were armed.
 * Moving past the system drag threshold either hands off to the window-management orchestrator or
 * picks a DragUnit from the held keys and starts the drag affordances. Release resets the press
 * state first, then clicks, settles the in-desktop move, or resolves a drop through the
 * controller. Cancel ends a drag's affordances when capture is lost.
 */
using Compze.Internals.Logging;
using Quaviren.Core.Input;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops;
using Quaviren.Foundation.Infrastructure;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Input;
using Quaviren.Overlay.Interaction.MouseBased.DragActions;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.PerMonitor;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;
using Vanara.PInvoke;

namespace Quaviren.Overlay.Interaction.MouseBased;

internal sealed class WindowRelocationMouseGestureOrchestrator
{
    /// <summary>
    /// Press lifecycle: Idle until a press lands on a preview, then Pressed until the pointer
    /// leaves the threshold box, then Dragging for a relocation drag or MovingWindowWithinDesktop
    /// when an Alt+Win press hands the move over.
    /// </summary>
    private enum Status
    {
        Idle,
        Pressed,
        Dragging,
        MovingWindowWithinDesktop
    }

    private static readonly ILogger Log = CompzeLogger.For<WindowRelocationMouseGestureOrchestrator>();

    /// <summary>
    /// The system drag rectangle in pixels, read once at construction.
    /// </summary>
    private readonly int _horizontalThreshold = Native.HorizontalDragThreshold;
    private readonly int _verticalThreshold = Native.VerticalDragThreshold;

    public bool IsIdle => _status == Status.Idle;
    
    private readonly OverlayGrid _overlayGrid;
    private readonly WindowManagementMouseGestureOrchestrator _windowManagementMouseGestureOrchestrator;
    
    private Status _status;
    private OverlayPoint _origin;
    private DesktopMonitorListPreview? _previewUnderMouse;
    /// <summary>
    /// Taken at press time, so later changes to the armed state do not change what this gesture
    /// does.
    /// </summary>
    private bool _altWinClaimedPress, _ctrlWinClaimedPress;
    /// <summary>
    /// Set together with the switch to Dragging, so it is non-null whenever the status is Dragging.
    /// </summary>
    private DragUnit? _dragUnit;
    /// <summary>
    /// Fixed when the drag starts, so pressing or releasing Ctrl mid-drag has no effect.
    /// </summary>
    private bool _swapWindowsWithTargetOnDrop;
    private readonly OverlayController _controller;
    private readonly PhysicallyHeldModifiers _physicallyHeldModifiers;

    public WindowRelocationMouseGestureOrchestrator(
        OverlayGrid overlayGrid,
        OverlayController controller,
        WindowManagementMouseGestureOrchestrator windowManagementMouseGestureOrchestrator,
        PhysicallyHeldModifiers physicallyHeldModifiers
    )
    {
        _overlayGrid = overlayGrid;
        _controller = controller;
        _windowManagementMouseGestureOrchestrator = windowManagementMouseGestureOrchestrator;
        _physicallyHeldModifiers = physicallyHeldModifiers;
    }

    /// <summary>
    /// Returns whether the press hit a preview and is claimed here. A miss sets Idle and clears the
    /// preview, so state from an earlier gesture cannot carry over.
    /// </summary>
    public bool OnLeftMouseButtonDown(OverlayPoint at)
    {
        _previewUnderMouse = _overlayGrid.PreviewAt(at);
        _status = _previewUnderMouse != null ? Status.Pressed : Status.Idle;
        _origin = at;
        _altWinClaimedPress = _previewUnderMouse != null && _windowManagementMouseGestureOrchestrator.AltWinArmed;
        _ctrlWinClaimedPress = _previewUnderMouse != null && _windowManagementMouseGestureOrchestrator.CtrlWinArmed;
        Log.Debug(
            $"press @{at}: onPreview={_previewUnderMouse != null} altWinClaimed={_altWinClaimedPress} ctrlWinClaimed={_ctrlWinClaimedPress} " +
            $"[modifiers={_physicallyHeldModifiers.Current} altWinArmed={_windowManagementMouseGestureOrchestrator.AltWinArmed} " +
            $"ctrlWinArmed={_windowManagementMouseGestureOrchestrator.CtrlWinArmed}]"
        );
        return _previewUnderMouse != null;
    }

    public bool OnLeftMouseButtonUp(OverlayPoint at)
    {
        // The fields are copied before being reset, so every path below, including the early
        // returns, leaves the orchestrator Idle.
        var status = _status;
        var source = _previewUnderMouse;
        var origin = _origin;
        var draggedUnit = _dragUnit;
        var altWinClaimed = _altWinClaimedPress;
        var ctrlWinClaimed = _ctrlWinClaimedPress;

        _status = Status.Idle;
        _previewUnderMouse = null;
        _altWinClaimedPress = false;
        _ctrlWinClaimedPress = false;
        // The press missed every preview or was abandoned (nothing grabbed, or Cancel), so the
        // release is not claimed.
        if (source == null) return false;

        if (status == Status.MovingWindowWithinDesktop)
            return _windowManagementMouseGestureOrchestrator.SettleMoveDrag(at);

        // A release that never passed the threshold is a click. Armed Alt+Win or Ctrl+Win presses
        // snap at the press origin; otherwise the clicked desktop goes to SwitchToAndClose.
        if (status == Status.Pressed)
        {
            if (altWinClaimed)
            {
                _windowManagementMouseGestureOrchestrator.AltWinSnapClick(origin);
                return true;
            }
            if (ctrlWinClaimed)
            {
                _windowManagementMouseGestureOrchestrator.CtrlWinSnapClick(origin);
                return true;
            }
            Log.Info($"click: desktop={source.Desktop.Index}");
            _controller.SwitchToAndClose(source.Desktop);
            return true;
        }

        // Only Dragging reaches this point, and _dragUnit was set when it began.
        var unit = draggedUnit!;
        var hit = _overlayGrid.PreviewAt(at);
        var offset = at - origin;
        // A release over no preview, or one that would move nothing, slides the dragged preview
        // back by the same offset.
        if (hit != null && RelocatesWindows(unit, source, origin, hit, at))
        {
            Log.Info(
                $"drop: {source.Desktop.Index}->{hit.Desktop.Index} unit={unit.Label} swap={_swapWindowsWithTargetOnDrop} " +
                $"samePreview={ReferenceEquals(hit, source)}"
            );
            var result = _controller.ResolveDrop(new DesktopDrop(
                source.Desktop,
                hit.Desktop,
                source.ScreenPointAt(origin),
                hit.ScreenPointAt(at),
                unit,
                _swapWindowsWithTargetOnDrop
            ));
            // When the same preview is hit, RelocatesWindows can only have passed through the
            // monitor check, so this settles as a monitor move within the desktop.
            if (ReferenceEquals(hit, source))
                _overlayGrid.DragAffordances.SettleMonitorMove(source, result.Outcome.Target, offset, result.Move);
            else
                _overlayGrid.DragAffordances.SettleDrop(source, hit, result.Outcome, offset, result.Move);
        }
        else
        {
            Log.Info($"drop relocates nothing: desktop={source.Desktop.Index} unit={unit.Label}");
            _overlayGrid.DragAffordances.SettleBack(source, offset);
        }

        return true;
    }

    /// <summary>
    /// Ignored when no preview is held or while an in-desktop move runs. While Pressed, it waits
    /// for the threshold and then chooses the drag kind. From then on, each move updates the
    /// affordances.
    /// </summary>
    public void OnMouseMove(OverlayPoint at)
    {
        // Both axes must stay under their thresholds to remain a press. With thresholds of 4, a
        // move of (3,3) stays pressed, but (4,0) starts a drag.
        bool WithinDragThreshold()
        {
            var dx = Math.Abs(at.Right - _origin.Right);
            var dy = Math.Abs(at.Down - _origin.Down);

            return dx < _horizontalThreshold && dy < _verticalThreshold;
        }
        
        if (_previewUnderMouse == null) return;
        if (_status == Status.MovingWindowWithinDesktop) return; // mouse up settles
        if (_status == Status.Pressed)
        {
            if (WithinDragThreshold()) return;
            // An Alt+Win press turns into a window move inside the desktop, not a relocation drag.
            if (_altWinClaimedPress)
            {
                BeginMovingWindowWithinDesktop();
                return;
            }
            var unit = ResolveDragUnit(_previewUnderMouse);
            // Alt was held but no window lies under the origin. The gesture is abandoned, so the
            // release returns false.
            if (unit == null)
            {
                Log.Info($"drag grabs nothing (Alt over empty space): desktop={_previewUnderMouse.Desktop.Index}");
                _status = Status.Idle;
                _previewUnderMouse = null;
                return;
            }
            _status = Status.Dragging;
            _dragUnit = unit;
            _swapWindowsWithTargetOnDrop = unit.AllowsSwap && KeyState.IsDown(ModifierKey.Control);
            Log.Info(
                $"drag BEGIN: source desktop={_previewUnderMouse.Desktop.Index} " +
                $"unit={unit.Label} swap={_swapWindowsWithTargetOnDrop}"
            );
            _overlayGrid.DragAffordances.BeginDrag(_previewUnderMouse, unit, _origin);
            BringDraggedGroupToFront(_previewUnderMouse, unit);
        }

        // Reached directly after the drag starts, so the first move past the threshold already
        // shows its target.
        var hit = _overlayGrid.PreviewAt(at);
        // A hovered preview that would relocate nothing is passed as no target, so it is not shown
        // as a drop target.
        var target = hit != null && RelocatesWindows(_dragUnit!, _previewUnderMouse, _origin, hit, at) ? hit : null;
        _overlayGrid.DragAffordances.DragMove(_previewUnderMouse, at - _origin, target);
    }

    /// <summary>
    /// If nothing is grabbed at the origin, the press is dropped and the release is not claimed.
    /// </summary>
    private void BeginMovingWindowWithinDesktop()
    {
        if (_windowManagementMouseGestureOrchestrator.BeginMoveDrag(_origin))
        {
            _status = Status.MovingWindowWithinDesktop;
            return;
        }
        Log.Info($"Alt+Win drag grabs nothing (empty preview space): desktop={_previewUnderMouse!.Desktop.Index}");
        _status = Status.Idle;
        _previewUnderMouse = null;
    }

    /// <summary>
    /// Reads the live key state when the threshold is crossed, not when the button was pressed. Alt
    /// is checked first, so Alt+Shift grabs the owner group of the window under the origin (null if
    /// none). Shift alone grabs a DesktopMonitorDragUnit, and no modifier uses the grid's default
    /// unit.
    /// </summary>
    private DragUnit? ResolveDragUnit(DesktopMonitorListPreview source)
    {
        if (KeyState.IsDown(ModifierKey.Menu))
        {
            var window = source.WindowAt(_origin);
            return window == null ? null : new SingleWindowDragUnit(source.Desktop.OwnerGroupOf(window));
        }
        return KeyState.IsDown(ModifierKey.Shift)
            ? new DesktopMonitorDragUnit()
            : _overlayGrid.NoModifiersDragUnit;
    }

    // The group subset that will be glancing on the grabbed screen glances from the top:
    // Z-max each member there, bottom-to-top, so the Z-order survives and the grabbed window
    // is the topmost of the group.
    private void BringDraggedGroupToFront(DesktopMonitorListPreview source, DragUnit unit)
    {
        // Uses the monitor under the press origin, not under the current pointer.
        var grabMonitor = _overlayGrid.VirtualScreen.MonitorAt(source.ScreenPointAt(_origin));
        source.Desktop.BringToFront(unit.RidingFrom(source.Desktop, grabMonitor));
    }

    public void Cancel()
    {
        // Only a Dragging state has affordances to end. Pressed and other states are just reset to
        // Idle.
        var wasDragging = _status == Status.Dragging;
        var source = _previewUnderMouse;
        _status = Status.Idle;
        _previewUnderMouse = null;
        if (!wasDragging || source == null) return;
        Log.Info($"cancel (capture lost): desktop={source.Desktop.Index}");
        _overlayGrid.DragAffordances.EndDrag(source);
    }

    /// <summary>
    /// A drop relocates when the target is a different desktop, or when a subset-riding unit is
    /// released over a different monitor than the one pressed. For example, within one desktop,
    /// moving from monitor A to monitor B relocates only if RidesSubset is true.
    /// </summary>
    private bool RelocatesWindows(
        DragUnit unit,
        DesktopMonitorListPreview source,
        OverlayPoint origin,
        DesktopMonitorListPreview target,
        OverlayPoint releasePoint
    ) =>
        target.Desktop.Id != source.Desktop.Id ||
        unit.RidesSubset && MonitorUnder(source, origin) != MonitorUnder(target, releasePoint);

    /// <summary>
    /// Maps the overlay point through the preview to a screen point, then to the monitor containing
    /// it.
    /// </summary>
    private Monitor MonitorUnder(DesktopMonitorListPreview preview, OverlayPoint at) =>
        _overlayGrid.VirtualScreen.MonitorAt(preview.ScreenPointAt(at));

    /// <summary>
    /// Wraps GetSystemMetrics SM_CXDRAG and SM_CYDRAG, the width and height of the Windows drag
    /// rectangle.
    /// </summary>
    [AntiCorruptionLayer]
    private static class Native
    {
        public static int HorizontalDragThreshold =>
            User32.GetSystemMetrics(User32.SystemMetric.SM_CXDRAG);

        public static int VerticalDragThreshold =>
            User32.GetSystemMetrics(User32.SystemMetric.SM_CYDRAG);
    }
}
