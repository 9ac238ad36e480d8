using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Quaviren.Composition;
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops;
using Quaviren.Desktops.Grid;
using Quaviren.Geometry;
using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Overlay.Interaction;
using Quaviren.Windowing;
using Vanara.PInvoke;
using AvaloniaHandle = Avalonia.Platform.IPlatformHandle;
using AvaloniaKey = Avalonia.Input.Key;
using AvaloniaPlatformHandle = Avalonia.Platform.PlatformHandle;
using WindowMessage = Quaviren.Windowing.WindowMessage;

namespace Quaviren.Overlay;

/// <summary>
/// The overlay as an actual native window: borderless, topmost, kept out of the taskbar,
/// covering the whole virtual screen and hosting the overlay surface.
/// </summary>
public sealed class OverlayWindow : Window, IOwnedWindow, IPositionableWindow, IWindow
{
    private const uint WsExToolWindow = 0x00000080;
    private const uint WsExAppWindow = 0x00040000;

    private readonly SurfaceHost _host;
    private readonly ScreenRect _area;

    public IOverlaySurface? Surface => _host.Surface;

    /// <summary>The native handle of this window.</summary>
    public HWND Handle => new(TryGetPlatformHandle()!.Handle);

    /// <summary>
    /// Places the window over the virtual screen while cloaked, waits for the surface's first
    /// committed frame, then uncloaks, brings it to the foreground and focuses it.
    /// </summary>
    public void Reveal(bool animated, bool animateFocusRing, Action onOpened)
    {
        // Cloaked first, so moving the window from its parked spot over the screen never shows an
        // empty frame.
        WindowChromeOperations.Cloak(this);
        PositionOver(_area);
        Show();
        UpdateLayout();
        // The host lays out again after UpdateLayout, so the surface is sized to the window's real
        // device-pixel bounds.
        _host.Relayout();

        // Prepared while the window is still cloaked, so the animation starts from its first frame.
        if (animated)
            Surface?.PrepareReveal();
        // Held while cloaked, so nothing is shown before the surface has a frame on screen.
        Surface?.WaitUntilCommittedFrameIsOnScreen();
        WindowChromeOperations.Uncloak(this);
        // Topmost, foreground and keyboard focus are all claimed, so keys reach this window as
        // soon as it is visible.
        ReassertForeground();
        Focus();

        // Without animation, or with no surface, the revealed steps run at once, so onOpened
        // always fires exactly once.
        if (animated && Surface is { } surface)
        {
            surface.PlayReveal(() => { _host.OnRevealed(animateFocusRing); onOpened(); });
        }
        else
        {
            _host.OnRevealed(animateFocusRing);
            onOpened();
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // While searching, Backspace edits the query; otherwise it is not handled and passes
            // on.
            case AvaloniaKey.Back when _host.IsSearching:
                _host.BackspaceSearch();
                break;
            // Escape clears an active search first and dismisses the overlay only otherwise, as
            // DismissOrClearSearch decides.
            case AvaloniaKey.Escape:
                _host.DismissOrClearSearch();
                break;
            case AvaloniaKey.Enter:
                _host.ActivateFocused();
                break;
            // Space activates only outside a search; while searching it reaches the text input as
            // part of the query.
            case AvaloniaKey.Space when !_host.IsSearching:
                _host.ActivateFocused();
                break;
            case AvaloniaKey.Up:    _host.MoveFocus(Direction.Up);    break;
            case AvaloniaKey.Down:  _host.MoveFocus(Direction.Down);  break;
            case AvaloniaKey.Left:  _host.MoveFocus(Direction.Left);  break;
            case AvaloniaKey.Right: _host.MoveFocus(Direction.Right); break;
            default:
                return; // not handled — Backspace and Space while searching fall through to here, too
        }

        // Only keys handled above are marked handled, so everything else keeps routing to other
        // handlers.
        e.Handled = true;
    }

    /// <summary>
    /// Printable characters go to the search; the event is only handled when the search took them.
    /// </summary>
    private void OnPreviewTextInput(object? sender, TextInputEventArgs e)
    {
        // Text the search refuses stays unhandled and keeps routing.
        if (e.Text is { } text && _host.TypeIntoSearch(text))
            e.Handled = true;
    }

    /// <summary>
    /// Pins the window topmost, brings it to the foreground, claims keyboard focus and
    /// activates it.
    /// </summary>
    public void ReassertForeground()
    {
        WindowPlacementOperations.PinTopmost(this);
        WindowForegroundOperations.BringToForeground(this);
        WindowChromeOperations.ClaimKeyboardFocus(this);
        Activate();
    }

    internal OverlayWindow(DesktopMonitorMirrorCache cache, VirtualScreen screen, OverlaySurfaceFactory surfaceFactory,
        RegionStyle style, DesktopGrid desktops, Action<Desktop> onActivate,
        Func<DesktopDrop, PendingDrop> onDrop, Action onDismiss, bool wrap)
    {
        // No title bar, no border, no resize handles — the previews own every pixel.
        WindowDecorations = WindowDecorations.None;
        CanResize = false;
        Focusable = true;
        Topmost = true;
        ShowInTaskbar = false;
        Background = Brushes.Black;

        _area = screen.Bounds;
        _host = new SurfaceHost(cache, surfaceFactory, style, screen, desktops, onActivate, onDrop, onDismiss, wrap);
        Content = _host;

        // Tunnel routing catches keys and text before any child control can handle them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, OnPreviewTextInput, RoutingStrategies.Tunnel);

        WindowChromeOperations.MakeToolWindow(this);
        // Keeps the tool-window style when Avalonia rewrites the window's styles.
        Win32Properties.AddWindowStylesCallback(this, KeepToolWindowStyleThroughAvaloniaStyleRewrites);

        WindowChromeOperations.DeclareNotAFullScreenApp(this);

        // Parked off screen, one screen height above its area, until it is revealed.
        ScreenRect off = _area;
        // Parked one screen height above its area: with Top 0 and Height 1080 the window sits at
        // Top −1080, fully off screen while shown for the build.
        off.Top = _area.Top - _area.Height;
        PositionOver(off);

        // Closing the overlay disposes its surface and the hosted child window.
        Closed += (_, _) => _host.Dispose();
    }

    private static (uint, uint) KeepToolWindowStyleThroughAvaloniaStyleRewrites(uint style, uint extendedStyle)
        => (style, (extendedStyle | WsExToolWindow) & ~WsExAppWindow);

    private void PositionOver(ScreenRect area) => WindowPlacementOperations.SetBounds(this, area);
}

/// <summary>
/// The overlay surface's native child window, exposed as an Avalonia control so it
/// can be a child of the <see cref="OverlayWindow"/>.
/// </summary>
internal sealed class SurfaceHost : NativeControlHost
{
    /// <summary>The window class of the hosted child windows, shared by the whole process.</summary>
    private static readonly HostWindowClass HostWindows = new();

    private readonly DesktopMonitorMirrorCache _cache;
    private readonly OverlaySurfaceFactory _surfaceFactory;
    private readonly RegionStyle _style;
    private readonly VirtualScreen _screen;
    private readonly DesktopGrid _desktops;
    private readonly Action<Desktop> _onActivate;
    private readonly Func<DesktopDrop, PendingDrop> _onDrop;
    private readonly Action _onDismiss;
    private readonly bool _wrap;

    private MessageReceivingWindow? _child;
    private IOverlaySurface? _surface;

    public IOverlaySurface? Surface => _surface;

    public SurfaceHost(DesktopMonitorMirrorCache cache, OverlaySurfaceFactory surfaceFactory,
        RegionStyle style, VirtualScreen screen, DesktopGrid desktops, Action<Desktop> onActivate,
        Func<DesktopDrop, PendingDrop> onDrop, Action onDismiss, bool wrap)
    {
        _cache = cache;
        _surfaceFactory = surfaceFactory;
        _style = style;
        _screen = screen;
        _desktops = desktops;
        _onActivate = onActivate;
        _onDrop = onDrop;
        _onDismiss = onDismiss;
        _wrap = wrap;
    }

    protected override AvaloniaHandle CreateNativeControlCore(AvaloniaHandle parent)
    {
        _child = HostWindows.CreateChild(new Quaviren.Windowing.Window(new HWND(parent.Handle)), OnChildMessage);

        return new AvaloniaPlatformHandle((nint)_child.Handle, "HWND");
    }

    /// <summary>
    /// The child window's messages. Runs inside the child's window procedure, so an exception
    /// is not let through there but rethrown on the UI-thread dispatcher.
    /// </summary>
    private bool OnChildMessage(WindowMessage message)
    {
        try
        {
            return Dispatch(message);
        }
        catch (Exception exception)
        {
            // An exception may not leave a window procedure, so it is posted to the UI dispatcher
            // and rethrown there with its original stack.
            Dispatcher.UIThread.Post(() => ExceptionDispatchInfo.Throw(exception));

            // The message counts as handled once its exception has been posted.
            return true;
        }
    }

    private bool Dispatch(WindowMessage message)
    {
        if (_surface is null)
            return false;

        switch (message.Kind)
        {
            case WindowMessageKind.Down:
                // A press over no preview stays unhandled, and the mouse is not captured.
                if (!_surface.BeginPress(Overlay(message.At)))
                    return false;

                // A press the surface claimed captures the mouse for the whole gesture.
                _child!.CaptureMouse();
                return true;

            case WindowMessageKind.Move:
                _surface.DragTo(Overlay(message.At));
                // Moves are passed to the surface but left unhandled, so the default processing
                // still runs.
                return false;

            case WindowMessageKind.Up:
                var handled = _surface.EndPress(Overlay(message.At));
                // Capture is released on every release, whether the surface handled it or not.
                _child!.ReleaseMouse();
                return handled;

            case WindowMessageKind.CaptureLost:
                // When capture is lost mid-gesture there is no release, so the surface cancels the
                // drag.
                _surface.CancelDrag();
                return false;

            default:
                return false;
        }
    }

    /// <summary>The child window's client area and the overlay surface share one coordinate space.</summary>
    private static OverlayPoint Overlay(WindowClientAreaPoint point) => new(point.X.Value, point.Y.Value);

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);

        // The surface is created with the first size, then follows every later one.
        if (_surface is null)
            _surface = _surfaceFactory(_cache, _child, _style, _screen, _desktops,
                _onActivate, _onDrop, _onDismiss, _wrap);

        Relayout();
    }

    internal void OnRevealed(bool animateFocusRing) => _surface?.OnRevealed(animateFocusRing);

    // Forwarders to the surface for the window's keyboard input.
    internal void MoveFocus(Direction direction) => _surface?.MoveFocus(direction);
    internal void ActivateFocused() => _surface?.ActivateFocused();
    internal bool IsSearching => _surface?.IsSearching ?? false;
    internal bool TypeIntoSearch(string text) => _surface?.TypeIntoSearch(text) ?? false;
    internal void BackspaceSearch() => _surface?.BackspaceSearch();
    internal void DismissOrClearSearch() => _surface?.DismissOrClearSearch();

    internal void Relayout()
    {
        if (_surface is not { } surface) return;

        // Layout works in device pixels: bounds of 1920 × 1080 at scale 1.5 give 2880 × 1620.
        var (width, height) = DevicePixelSize();
        surface.Layout(new OverlayRect(x: 0, y: 0, width: width, height: height));
    }

    private (int Width, int Height) DevicePixelSize()
    {
        var scale = RenderScale();
        return (
            Math.Max(1, (int)Math.Round(Bounds.Width * scale)),
            Math.Max(1, (int)Math.Round(Bounds.Height * scale)));
    }

    /// <summary>
    /// Falls back to scale 1.0 while the control is not yet in a top level.
    /// </summary>
    private double RenderScale() => TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;

    public void Dispose()
    {
        // The surface is disposed before the child window it draws into, and both fields are
        // nulled, so a second Dispose does nothing.
        _surface?.Dispose();
        _surface = null;
        _child?.Dispose();
        _child = null;
    }

    protected override void DestroyNativeControlCore(AvaloniaHandle control) => Dispose();
}
