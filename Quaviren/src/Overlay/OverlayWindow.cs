using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Quaviren.Core.Windows.Owned;
using Quaviren.Overlay.Interaction.KeyboardBased;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;
using VorticeEX.DirectCompositionEX;
using AvaloniaKey = Avalonia.Input.Key;

namespace Quaviren.Overlay;

/// <summary>
/// The overlay as an actual native window: borderless, topmost, kept out of the taskbar,
/// covering the whole virtual screen and hosting the overlay grid.
/// </summary>
internal sealed class OverlayWindow : Window, IOverlayWindow
{
    private const uint WsExToolWindow = 0x00000080;
    private const uint WsExAppWindow = 0x00040000;

    private readonly OverlayGridHostControl _host;
    private readonly OverlayKeyboardControl _keyboard;
    private readonly ScreenRect _area;
    private readonly CompositionDevice _compositionDevice;
    private readonly NonManagedQuavirenWindows _nonManagedQuavirenWindows;

    /// <summary>
    /// The handle registered as this process's own when the window opened; kept, because once the
    /// window has closed Avalonia no longer hands out its handle.
    /// </summary>
    private WindowHandle? _registeredHandle;

    public OverlayGrid? Grid => _host.OverlayGrid;

    /// <summary>
    /// The native handle of this window, when the platform gives it one the Windows shell knows;
    /// null on any other windowing platform, where the shell-side chrome is left undone.
    /// </summary>
    private WindowHandle? Handle =>
        TryGetPlatformHandle() is { HandleDescriptor: "HWND" } platform ? (WindowHandle)new HWND(platform.Handle) : null;

    /// <summary>
    /// Places the window over the virtual screen while cloaked, waits for the grid's first
    /// committed frame, then uncloaks, brings it to the foreground and focuses it.
    /// </summary>
    public void Reveal(bool animated, Action onOpened)
    {
        // Cloaked first, so moving the window from its parked spot over the screen never shows an
        // empty frame.
        Handle?.Cloak();
        PositionOver(_area);
        Show();
        UpdateLayout();
        // The host lays out again after UpdateLayout, so the grid is sized to the window's real
        // device-pixel bounds.
        _host.Relayout();

        // Prepared while the window is still cloaked, so the animation starts from its first frame.
        if (animated)
            Grid?.PrepareReveal();
        // Held while cloaked, so nothing is shown before the grid has a frame on screen.
        _compositionDevice.WaitUntilCommittedFrameIsOnScreen();
        Handle?.Uncloak();
        // Topmost, foreground and keyboard focus are all claimed, so keys reach this window as
        // soon as it is visible.
        ClaimTopmostForegroundAndKeyboardFocus();
        Focus();

        // Without animation, or with no grid, the revealed steps run at once, so onOpened
        // always fires exactly once.
        if (animated && Grid is { } grid)
        {
            grid.PlayReveal(() => { _host.OnRevealed(); onOpened(); });
        }
        else
        {
            _host.OnRevealed();
            onOpened();
        }
    }

    /// <summary>
    /// Hides the window without closing it, so the grid stays built for the next reveal.
    /// </summary>
    public void Conceal() => Hide();

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        OverlayKey? key = e.Key switch
        {
            AvaloniaKey.Back => OverlayKey.Backspace,
            AvaloniaKey.Escape => OverlayKey.Escape,
            AvaloniaKey.Enter => OverlayKey.Enter,
            AvaloniaKey.Space => OverlayKey.Space,
            AvaloniaKey.Up => OverlayKey.Up,
            AvaloniaKey.Down => OverlayKey.Down,
            AvaloniaKey.Left => OverlayKey.Left,
            AvaloniaKey.Right => OverlayKey.Right,
            _ => null,
        };

        // Only keys the overlay acts on are marked handled, so everything else keeps routing to
        // other handlers; Backspace and Space while searching fall through to text input.
        if (key is { } overlayKey && _keyboard.OnKey(overlayKey))
            e.Handled = true;
    }

    /// <summary>
    /// Printable characters go to the search; the event is only handled when the search took them.
    /// </summary>
    private void OnPreviewTextInput(object? sender, TextInputEventArgs e)
    {
        // Text the search refuses stays unhandled and keeps routing.
        if (e.Text is { } text && _keyboard.OnTextInput(text))
            e.Handled = true;
    }

    /// <summary>
    /// Pins the window topmost, brings it to the foreground, claims keyboard focus and
    /// activates it.
    /// </summary>
    public void ClaimTopmostForegroundAndKeyboardFocus()
    {
        if (Handle is { } handle)
        {
            handle.PinTopmost();
            handle.StartBringToForeground();
            handle.ClaimKeyboardFocus();
        }
        Activate();
    }

    internal OverlayWindow(OverlayController controller, VirtualScreen screen, CompositionDevice compositionDevice,
        NonManagedQuavirenWindows nonManagedQuavirenWindows)
    {
        // No title bar, no border, no resize handles — the previews own every pixel.
        WindowDecorations = WindowDecorations.None;
        CanResize = false;
        Focusable = true;
        Topmost = true;
        ShowInTaskbar = false;
        Background = Brushes.Black;

        _area = screen.Bounds;
        _compositionDevice = compositionDevice;
        _nonManagedQuavirenWindows = nonManagedQuavirenWindows;
        _keyboard = new OverlayKeyboardControl(this);
        _host = new OverlayGridHostControl(controller, this);
        Content = _host;

        // Tunnel routing catches keys and text before any child control can handle them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, OnPreviewTextInput, RoutingStrategies.Tunnel);

        // Keeps the tool-window style when Avalonia rewrites the window's styles.
        Win32Properties.AddWindowStylesCallback(this, KeepToolWindowStyleThroughAvaloniaStyleRewrites);

        // The window is this process's own: the registry never manages it, and the shell is told it
        // is no full-screen app once it exists.
        Opened += (_, _) =>
        {
            if (Handle is not { } handle) return;
            _registeredHandle = handle;
            _nonManagedQuavirenWindows.Register(new OwnHandle(handle));
            handle.MakeToolWindow();
            handle.DeclareNotAFullScreenApp();
        };

        // Parked off screen, one screen height above its area, until it is revealed: with Top 0
        // and Height 1080 the window sits at Top −1080, fully off screen while shown for the build.
        PositionOver(_area with { TopLeft = new ScreenPoint(_area.Left, _area.Top - _area.Height) });

        // Closing the overlay disposes its grid and the hosted child window.
        Closed += (_, _) =>
        {
            _host.Dispose();
            if (_registeredHandle is { } handle) _nonManagedQuavirenWindows.Forget(handle);
        };
    }

    private static (uint, uint) KeepToolWindowStyleThroughAvaloniaStyleRewrites(uint style, uint extendedStyle)
        => (style, (extendedStyle | WsExToolWindow) & ~WsExAppWindow);

    /// <summary>
    /// Avalonia positions in device pixels and sizes in its own units, so the size is scaled back by
    /// the window's render scaling.
    /// </summary>
    private void PositionOver(ScreenRect area)
    {
        Position = new PixelPoint((int)area.Left, (int)area.Top);
        var scale = RenderScaling > 0 ? RenderScaling : 1.0;
        Width = area.Width / scale;
        Height = area.Height / scale;
    }

    /// <summary>The window's handle as the own-window set records it.</summary>
    private sealed class OwnHandle(WindowHandle handle) : Quaviren.WindowsShellFacade.Windows.Universal.IWindow
    {
        public WindowHandle Handle { get; } = handle;
    }
}
