/*
 * Routes the overlay host window's mouse messages to two gesture handlers. The relocation handler
 * gets left-button presses and releases. The window-management handler gets right-button resize
 * drags, middle clicks and wheel steps, and both handlers get mouse moves. A press that a handler
 * accepts takes mouse capture for that button, and the matching release gives it back; if another
 * window takes capture away, both handlers cancel their drags. The handlers hold each other off: a
 * left press is refused while a management drag is active, and right, middle and wheel input is
 * refused unless relocation is idle.
 */
using Quaviren.Core.Threading;
using Quaviren.Geometry;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Input;
using Quaviren.Overlay.Composition;
using Quaviren.Settings;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.WindowClientAreaSpace;
using Quaviren.WindowManagement.Snapping;

namespace Quaviren.Overlay.Interaction.MouseBased;

public class MasterMouseGestureOrchestrator : IDisposable
{
    private readonly OverlayGrid                           _overlayGrid;
    /// <summary>
    /// Left-button drag handling; it is built with a reference to the management handler below, so
    /// the two share that instance.
    /// </summary>
    private readonly WindowRelocationMouseGestureOrchestrator _windowRelocationMouseGestureOrchestrator;
    private readonly WindowManagementMouseGestureOrchestrator _windowManagementMouseGestureOrchestrator;

    /// <summary>
    /// Records which button capture was taken for, so a release or a capture loss only undoes what
    /// a press here set up.
    /// </summary>
    private MouseGestureCapture MouseGestureCapture { get; }

    internal MasterMouseGestureOrchestrator(
        OverlayGrid overlayGrid,
        OverlayHostWindow overlayHostWindow,
        OverlayController controller,
        IOverlayWindow overlayWindow,
        IOverlayConfiguration overlayConfiguration,
        ShellSnap shellSnap,
        PhysicallyHeldModifiers physicallyHeldModifiers,
        IUiThread uiThread)
    {
        _overlayGrid            = overlayGrid;
        MouseGestureCapture            = new MouseGestureCapture(overlayHostWindow);
        // Must be built before the relocation handler, because that constructor receives this
        // instance.
        _windowManagementMouseGestureOrchestrator = new WindowManagementMouseGestureOrchestrator(overlayGrid, overlayWindow, overlayConfiguration, shellSnap, physicallyHeldModifiers, uiThread);
        _windowRelocationMouseGestureOrchestrator = new WindowRelocationMouseGestureOrchestrator(overlayGrid, controller, _windowManagementMouseGestureOrchestrator, physicallyHeldModifiers);
    }

    /// <summary>
    /// Returns true when a handler consumed the message and false otherwise, including for kinds
    /// not listed.
    /// </summary>
    public bool OnMouseMessage(WindowMouseMessage windowMouseMessage)
    {
        switch (windowMouseMessage.Kind)
        {
            // The press handler runs inside the case guard; if it returns false, no other case
            // matches a left press, so the default returns false and capture is not taken.
            case WindowMouseMessageKind.LeftButtonDown when OnLeftMouseButtonDown(ToOverlayPoint(windowMouseMessage.At)):
                MouseGestureCapture.TakeFor(MouseButton.Left);
                return true;
            case WindowMouseMessageKind.LeftButtonUp:
            {
                // The release is passed on even when no press was accepted; releasing capture
                // afterwards is a no-op unless it was taken for this same button.
                var handled = OnLeftMouseButtonUp(ToOverlayPoint(windowMouseMessage.At));
                MouseGestureCapture.ReleaseIfHeld(MouseButton.Left);
                return handled;
            }
            case WindowMouseMessageKind.RightButtonDown when OnRightMouseButtonDown(ToOverlayPoint(windowMouseMessage.At)):
                MouseGestureCapture.TakeFor(MouseButton.Right);
                return true;
            case WindowMouseMessageKind.RightButtonUp:
            {
                var handled = OnRightMouseButtonUp(ToOverlayPoint(windowMouseMessage.At));
                MouseGestureCapture.ReleaseIfHeld(MouseButton.Right);
                return handled;
            }
            case WindowMouseMessageKind.MouseMove:
                // Moves reach both handlers and never count as handled.
                OnMouseMove(ToOverlayPoint(windowMouseMessage.At));
                return false;
            // A capture change caused by this class's own take or release is not treated as stolen
            // and falls through to the default; WasStolen also forgets the held button.
            case WindowMouseMessageKind.CaptureChanged when MouseGestureCapture.WasStolen():
                CancelDrag();
                return false;
            case WindowMouseMessageKind.MiddleButtonDown:
                // Middle presses and wheel steps are answered without taking capture.
                return OnMiddleMouseButtonDown(ToOverlayPoint(windowMouseMessage.At));
            case WindowMouseMessageKind.MiddleButtonUp:
                return OnMiddleMouseButtonUp();
            case WindowMouseMessageKind.WheelForward:
                return OnMouseWheelTurn(ToOverlayPoint(windowMouseMessage.At), true);
            case WindowMouseMessageKind.WheelBack:
                return OnMouseWheelTurn(ToOverlayPoint(windowMouseMessage.At), false);
            default:
                return false;
        }
    }

    internal void CancelIncompleteGestures()
    {
        _windowManagementMouseGestureOrchestrator.CancelIncompleteGestures();
    }

    /// <summary>
    /// Copies the right and down values unchanged, so client-area and overlay coordinates are
    /// treated as one space here.
    /// </summary>
    private static OverlayPoint ToOverlayPoint(WindowClientAreaPoint point)
        => new(point.Right.Value, point.Down.Value);

    private bool OnLeftMouseButtonDown(OverlayPoint at)
    {
        // Each press and wheel step flushes the grid's drag affordances before deciding whether to
        // act.
        _overlayGrid.DragAffordances.Flush();
        // The && short-circuits, so the relocation handler is not even asked while a management
        // drag is active.
        return !_windowManagementMouseGestureOrchestrator.DragActive && _windowRelocationMouseGestureOrchestrator.OnLeftMouseButtonDown(at);
    }

    private void OnMouseMove(OverlayPoint at)
    {
        _windowRelocationMouseGestureOrchestrator.OnMouseMove(at);
        // Relocation sees each move before the management drag continues.
        _windowManagementMouseGestureOrchestrator.ContinueDrag(at);
    }

    private bool OnLeftMouseButtonUp(OverlayPoint at) => _windowRelocationMouseGestureOrchestrator.OnLeftMouseButtonUp(at);

    private void CancelDrag()
    {
        _windowRelocationMouseGestureOrchestrator.Cancel();
        _windowManagementMouseGestureOrchestrator.CancelDrag();
    }

    private bool OnRightMouseButtonDown(OverlayPoint at)
    {
        _overlayGrid.DragAffordances.Flush();
        // A resize drag can only begin while relocation is idle; when it is not, BeginResizeDrag
        // is never called.
        return _windowRelocationMouseGestureOrchestrator.IsIdle && _windowManagementMouseGestureOrchestrator.BeginResizeDrag(at);
    }

    /// <summary>
    /// Sent on every right release, even when no resize drag began.
    /// </summary>
    private bool OnRightMouseButtonUp(OverlayPoint at) => _windowManagementMouseGestureOrchestrator.SettleResizeDrag(at);

    private bool OnMiddleMouseButtonDown(OverlayPoint at)
    {
        _overlayGrid.DragAffordances.Flush();
        return _windowRelocationMouseGestureOrchestrator.IsIdle && _windowManagementMouseGestureOrchestrator.MiddlePress(at);
    }

    private bool OnMiddleMouseButtonUp() => _windowManagementMouseGestureOrchestrator.MiddleRelease();

    /// <summary>
    /// Public, so it can also be called directly with an overlay point; forward is true for
    /// WheelForward and false for WheelBack.
    /// </summary>
    public bool OnMouseWheelTurn(OverlayPoint at, bool forward)
    {
        _overlayGrid.DragAffordances.Flush();
        return _windowRelocationMouseGestureOrchestrator.IsIdle && _windowManagementMouseGestureOrchestrator.TryStepSize(at, forward);
    }

    public void Dispose()
    {
        _windowManagementMouseGestureOrchestrator.Dispose();
    }
}
