/*
 * Hosts the overlay grid inside an Avalonia control by creating a Win32 child window under the
 * overlay's native window. The grid itself is built lazily on the first size change after the
 * child exists, and is never built when the parent isn't a Win32 window. Mouse messages arriving
 * on the child are passed to the grid and logged, while wheel turns and reveal notices come in
 * from the overlay window through the internal methods. Every resize lays the grid out over the
 * control's size in device pixels, and destroying the native control disposes the grid before the
 * child window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Compze.Internals.Logging;
using Quaviren.Core.Windows.Owned;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Overlay.Composition;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.WindowClientAreaSpace;
using OverlayPoint = Quaviren.Geometry.CoordinateSystems.OverlaySpace.OverlayPoint;

namespace Quaviren.Overlay;

internal sealed class OverlayGridHostControl(OverlayController controller, OverlayWindow overlayWindow) : NativeControlHost
{
    private static readonly ILogger Log = CompzeLogger.For<OverlayGridHostControl>();
    private static readonly OverlayHostWindowClass HostWindows = new();
    private readonly OverlayController _controller = controller;
    private readonly OverlayWindow _overlayWindow = overlayWindow;
    private OverlayHostWindow? _overlayHostWindow;
    private OverlayGrid? _overlayGrid;
    public OverlayGrid? OverlayGrid => _overlayGrid;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // The host is a Win32 child window. A parent the Windows shell doesn't know (another
        // windowing platform) gets the platform's own empty child, and no grid is built in it.
        if (parent.HandleDescriptor != "HWND")
        {
            Log.Warning($"The overlay window is a '{parent.HandleDescriptor}' window, not a Win32 one; its grid can't be hosted.");
            return base.CreateNativeControlCore(parent);
        }

        // The child window sends its mouse messages to OnChildMessage.
        _overlayHostWindow = HostWindows.CreateChild((WindowHandle)new Vanara.PInvoke.HWND(parent.Handle), OnChildMessage);
        return new PlatformHandle(_overlayHostWindow.IntPointer, "HWND");
    }
    /// <summary>
    /// An exception is kept from leaving this callback, which runs under the child window's native
    /// frame; it is rethrown on the UI dispatcher, and the message counts as handled.
    /// </summary>
    private bool OnChildMessage(WindowMouseMessage windowMouseMessage)
    {
        try
        {
            return Dispatch(windowMouseMessage);
        }
        catch (Exception notACatch)
        {
            Quaviren.AvaloniaEX.ThreadingEX.DispatcherEX.RethrowLoudly(Avalonia.Threading.Dispatcher.UIThread, notACatch,
                "A mouse message on the grid host's child window failed under its native call frame.");
            return true;
        }
    }
    private bool Dispatch(WindowMouseMessage windowMouseMessage)
    {
        // Before the grid is built, every message is reported unhandled.
        bool handled = _overlayGrid?.OnMouseMessage(windowMouseMessage) ?? false;
        LogChildMessage(windowMouseMessage, handled);
        return handled;
    }
    private void LogChildMessage(WindowMouseMessage windowMouseMessage, bool handled)
    {
        // Mouse moves are logged at trace level only, as they are frequent; other kinds go to
        // debug along with whether the grid exists.
        if (windowMouseMessage.Kind == WindowMouseMessageKind.MouseMove)
        {
            Log.Trace($"child msg MouseMove @{ToOverlayPoint(windowMouseMessage.At)} handled={handled}");
            return;
        }
        Log.Debug($"child msg {windowMouseMessage.Kind} @{ToOverlayPoint(windowMouseMessage.At)} → handled={handled} [gridBuilt={_overlayGrid is not null}]");
    }
    private static OverlayPoint ToOverlayPoint(WindowClientAreaPoint point)
    {
        // Client-area right and down map straight to overlay x and y, which matches the layout
        // origin of (0, 0) used by Relayout.
        return new OverlayPoint(point.Right.Value, point.Down.Value);
    }
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);

        // The grid is built only once, on the first resize after the child window exists.
        if (_overlayGrid is null && _overlayHostWindow is not null)
        {
            _overlayGrid = _controller.CreateGrid(_overlayHostWindow, _overlayWindow);
        }

        Relayout();
    }

    internal void OnRevealed() => _overlayGrid?.OnRevealed();

    internal bool WheelTurn(OverlayPoint at, bool forward) => _overlayGrid?.OnMouseWheelTurn(at, forward) ?? false;

    internal void Relayout()
    {
        if (_overlayGrid is not { } grid) return;
        // The grid covers the whole control, starting at the overlay origin.
        grid.Layout(new OverlayRect(new OverlayPoint(0, 0), DevicePixelSize()));
    }

    private OverlaySize DevicePixelSize()
    {
        var scale = RenderScale();
        // E.g. a width of 1280.4 at scale 1.5 gives 1920.6, which rounds to 1921; a zero width
        // rounds to 0 and is raised to 1.
        return new OverlaySize(
            Math.Max(1, (int)Math.Round(Bounds.Width * scale)),
            Math.Max(1, (int)Math.Round(Bounds.Height * scale)));
    }

    /// <summary>
    /// Falls back to a scale of 1.0 when the control isn't attached to a top level.
    /// </summary>
    private double RenderScale() => TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
    /// <summary>
    /// The grid is disposed before the host window it draws into; both fields are nulled, so a
    /// repeated call does nothing.
    /// </summary>
    public void Dispose()
    {
        _overlayGrid?.Dispose();
        _overlayGrid = null;
        _overlayHostWindow?.Dispose();
        _overlayHostWindow = null;
    }

    /// <inheritdoc />
    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // The platform's own child, made when the parent was no Win32 window, is the platform's
        // to destroy.
        if (_overlayHostWindow is null) base.DestroyNativeControlCore(control);
        // For a Win32 child, the disposal here is what destroys the host window.
        Dispose();
    }
}
