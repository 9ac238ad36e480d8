/*
 * Turns mouse gestures over the overlay's desktop previews into actions on the windows those
 * previews show: snap clicks, armed middle clicks, wheel grow or shrink, and move or resize drags.
 * Each entry point finds the preview and the window under an overlay point, then converts that
 * point to a screen point through the preview. At most one drag is held in _drag, from a Begin
 * call until a Settle, CancelDrag or CancelIncompleteGestures clears it. Resize follow-ups are
 * routed through a throttle on the UI thread, which settling flushes and cancelling drops. After
 * changing a window, the overlay claims topmost, foreground and keyboard focus.
 */
using Compze.Internals.Logging;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Core.Threading;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Input;
using Quaviren.Settings;
using Quaviren.WindowManagement;
using Quaviren.WindowManagement.Dragging;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Resizable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.Desktops;

namespace Quaviren.Overlay.Interaction.MouseBased;

internal sealed class WindowManagementMouseGestureOrchestrator : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<WindowManagementMouseGestureOrchestrator>();
    /// <summary>
    /// Alt+Win clicks pick their target zone from this map and Ctrl+Win clicks from the next; both
    /// are static and shared by every instance.
    /// </summary>
    private static readonly SnapMap AltWinSnapMap = new HalvesAndQuartersMap();
    private static readonly SnapMap CtrlWinSnapMap = new EdgesAndThirdsMap();
    /// <summary>
    /// Interval handed to the resize throttle in the constructor.
    /// </summary>
    private static readonly TimeSpan ResizeInterval = TimeSpan.FromMilliseconds(50);

    private readonly IOverlayWindow _overlayWindow;
    private readonly PressArmedAction _middleClick = new();
    /// <summary>
    /// The drag under way, or null when there is none; DragActive and both Begin guards read it.
    /// </summary>
    private AimedWindowDrag? _drag;
    private readonly CoalescingThrottle _resizeThrottle;
    private readonly OverlayGrid _overlayGrid;
    private readonly IOverlayConfiguration _overlayConfiguration;
    private readonly ShellSnap _shellSnap;
    private readonly PhysicallyHeldModifiers _physicallyHeldModifiers;

    public WindowManagementMouseGestureOrchestrator(
        OverlayGrid overlayGrid,
        IOverlayWindow overlayWindow,
        IOverlayConfiguration overlayConfiguration,
        ShellSnap shellSnap,
        PhysicallyHeldModifiers physicallyHeldModifiers,
        IUiThread uiThread)
    {
        _resizeThrottle = new CoalescingThrottle(uiThread, ResizeInterval);
        _overlayGrid = overlayGrid;
        _overlayWindow = overlayWindow;
        _overlayConfiguration = overlayConfiguration;
        _shellSnap = shellSnap;
        _physicallyHeldModifiers = physicallyHeldModifiers;
    }

    /// <summary>
    /// When this setting is off, both chord properties are false whatever keys are held.
    /// </summary>
    private bool Enabled => _overlayConfiguration.ControlWindowsWithAltWinMouse;

    public bool AltWinArmed => Enabled && GestureChordMatching.Holds(_physicallyHeldModifiers, GestureChord.AltWin);
    public bool CtrlWinArmed => Enabled && GestureChordMatching.Holds(_physicallyHeldModifiers, GestureChord.CtrlWin);

    public void AltWinSnapClick(OverlayPoint at) => SnapClick(at, AltWinSnapMap);

    public void CtrlWinSnapClick(OverlayPoint at) => SnapClick(at, CtrlWinSnapMap);

    /// <summary>
    /// Needs both a preview and a window under the point; otherwise it only logs.
    /// </summary>
    private void SnapClick(OverlayPoint at, SnapMap map)
    {
        var preview = _overlayGrid.PreviewAt(at);
        var window = preview?.WindowAt(at);
        if (preview is null || window is null)
        {
            Log.Info("snap click over empty preview space snaps nothing");
            return;
        }

        // The map picks a cell from the window's bounds and the screen point; no cell, or a cell
        // without a target zone, ends the click with nothing requested.
        var zone = map.CellAt(window.Bounds, preview.ScreenPointAt(at))?.TargetZone;
        if (zone is null)
            return;

        Log.Info($"snap click: '{window.Title}' on desktop {preview.Desktop.Index}");
        // Captured in a local so the callback brings this preview's desktop forward, not whichever
        // desktop is current when the shell calls it.
        var desktop = preview.Desktop;
        _shellSnap.Request(
            window,
            zone.Value,
            onSettled: _overlayWindow.ClaimTopmostForegroundAndKeyboardFocus,
            bringItsDesktopToTheFront: () => BringDesktopToTheFrontForTheShellToSnap(desktop));
    }

    private static void BringDesktopToTheFrontForTheShellToSnap(Desktop desktop)
    {
        // Nothing to switch when the desktop is already current.
        if (desktop.IsCurrent)
            return;

        desktop.SwitchTo(DesktopSwitchBehavior.SkipWindowForegroundManagement);
    }

    /// <summary>
    /// Arms a middle click on the window under the press in a preview, while a gesture chord is held
    /// and no drag is under way; the release fires it.
    /// </summary>
    public bool MiddlePress(OverlayPoint at)
    {
        // Either chord arms it, but a drag in progress or an empty spot under the press leaves
        // nothing armed and returns false.
        if (!(AltWinArmed || CtrlWinArmed) || DragActive || WindowUnder(at) is not { } window)
            return false;

        Log.Info($"middle click armed: '{window.Title}'");
        // The action is built at press time for the window under the press, so the release runs it
        // for that window wherever the pointer has moved.
        var action = MiddleClickAction.For(window);
        _middleClick.Arm(() =>
        {
            action();
            _overlayGrid.RefreshAllPreviews();
            _overlayWindow.ClaimTopmostForegroundAndKeyboardFocus();
        });
        return true;
    }

    public bool MiddleRelease() => _middleClick.Fire();

    public bool TryStepSize(OverlayPoint at, bool grow)
    {
        // Only the Alt+Win chord steps size; Ctrl+Win returns false here.
        if (!AltWinArmed || DragActive || WindowUnder(at) is not { } window)
            return false;

        Log.Info($"wheel {(grow ? "grow" : "shrink")}: '{window.Title}'");

        if (grow)
            window.Grow();
        else
            window.Shrink();

        // Previews are refreshed so they show the new size.
        _overlayGrid.RefreshAllPreviews();
        _overlayWindow.ClaimTopmostForegroundAndKeyboardFocus();

        return true;
    }

    public bool DragActive => _drag is not null;

    public bool BeginMoveDrag(OverlayPoint at)
    {
        var preview = _overlayGrid.PreviewAt(at);
        var window = preview?.WindowAt(at);
        if (preview is null || window is null)
            return false;

        var grabPoint = preview.ScreenPointAt(at);
        var bounds = window.Bounds;
        // A maximized window first gets a restored rectangle under the grab point as its normal
        // bounds, and the drag starts from that rectangle.
        if (window.IsMaximized)
        {
            bounds = window.RestoredRectUnder(grabPoint);
            window.SetNormalBounds(bounds);
        }

        preview.Desktop.BringToFront([window]);
        Log.Info($"move drag: '{window.Title}' on desktop {preview.Desktop.Index}");
        // The stored offset runs from the grab point to the top-left, e.g. top-left (100,50)
        // grabbed at (130,60) gives (-30,-10).
        _drag = new AimedWindowDrag(preview, new WindowMoveDrag(window, bounds.TopLeft - grabPoint, preview.MirroredRegion));
        return true;
    }

    public bool BeginResizeDrag(OverlayPoint at)
    {
        if (!AltWinArmed || _drag is not null)
            return false;

        var preview = _overlayGrid.PreviewAt(at);
        var window = preview?.WindowAt(at);
        if (preview is null || window is null)
            return false;

        var grabPoint = preview.ScreenPointAt(at);
        // The grip is chosen against the current bounds, before a maximized window's bounds are
        // replaced.
        var grip = ResizeGrip.Nearest(window.Bounds, grabPoint);
        var bounds = window.Bounds;
        if (window.IsMaximized)
        {
            // A maximized window starts its resize from the work area of the monitor that holds
            // it.
            var monitor = _overlayGrid.VirtualScreen.MonitorOf(window.Bounds);
            bounds = monitor.WorkArea;
            window.SetNormalBounds(bounds);
        }

        Log.Info($"resize drag: '{window.Title}' on desktop {preview.Desktop.Index}");
        _drag = new AimedWindowDrag(preview, new WindowResizeDrag(window, grip, bounds, grabPoint, preview.MirroredRegion));
        return true;
    }

    public void ContinueDrag(OverlayPoint at)
    {
        if (_drag is not { } drag)
            return;

        // Resize steps are coalesced through the throttle; move steps are applied at once.
        if (drag.Drag is WindowResizeDrag)
            _resizeThrottle.Run(() => drag.FollowTo(at));
        else
            drag.FollowTo(at);
    }

    public bool SettleMoveDrag(OverlayPoint at) => Settle<WindowMoveDrag>(at);

    public bool SettleResizeDrag(OverlayPoint at) => Settle<WindowResizeDrag>(at);

    private bool Settle<TDrag>(OverlayPoint at) where TDrag : WindowDrag
    {
        // Only a drag of the matching kind settles, so a move release leaves a resize drag
        // running.
        if (_drag is not { } drag || drag.Drag is not TDrag)
            return false;

        // Cleared first, so ContinueDrag ignores any later motion even while a flushed resize is
        // still to run.
        _drag = null;
        void placeWindow()
        {
            // The final placement uses the release point.
            drag.FollowTo(at);
            drag.Drag.Window.ShedStaleArrangedState();
            _overlayWindow.ClaimTopmostForegroundAndKeyboardFocus();
        }
        // A pending coalesced resize mutation must not place the window after the settle.
        if (drag.Drag is WindowResizeDrag)
            _resizeThrottle.Flush(placeWindow);
        else
            placeWindow();

        return true;
    }

    /// <summary>
    /// The window stays where the last applied step left it; only a pending resize step is dropped.
    /// </summary>
    public void CancelDrag()
    {
        if (_drag is null)
            return;

        _drag = null;
        _resizeThrottle.Cancel();
    }

    public void CancelIncompleteGestures()
    {
        // Unlike CancelDrag, also disarms a pending middle click and acts even when no drag
        // exists.
        _middleClick.Disarm();
        _drag = null;
        _resizeThrottle.Cancel();
    }

    private ManagedWindow? WindowUnder(OverlayPoint at) => _overlayGrid.PreviewAt(at)?.WindowAt(at);

    /// <summary>
    /// The throttle is the only resource this class disposes.
    /// </summary>
    public void Dispose() => _resizeThrottle.Dispose();

    /// <summary>
    /// Keeps the preview where the drag began, so later overlay points convert through that preview
    /// even if the pointer crosses into another.
    /// </summary>
    private sealed class AimedWindowDrag(DesktopMonitorListPreview preview, WindowDrag drag)
    {
        public WindowDrag Drag => drag;

        public void FollowTo(OverlayPoint at) => Drag.FollowTo(preview.ScreenPointAt(at));
    }
}
