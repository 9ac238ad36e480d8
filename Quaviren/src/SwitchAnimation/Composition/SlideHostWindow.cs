using Quaviren.Composition.DeviceAdapters;
using Quaviren.Core.Windows.Owned;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.SwitchAnimation.Composition;

// The slide animation's host: a composition-backed window that declares itself not to be a
// fullscreen app. It is either pinned topmost, covering the taskbar, or moved into place
// behind it; concealing it moves it off screen.
internal sealed class SlideHostWindow : StaticWindow, ICompositionHost
{
    /// <summary>
    /// Declaring not-fullscreen keeps the shell from treating this screen-sized topmost window as a
    /// fullscreen app.
    /// </summary>
    internal SlideHostWindow(WindowsShellFacade.WindowHandles.OwnedWindowHandle handle) : base(handle)
        => WindowChromeOperations.DeclareNotAFullScreenApp(this);

    public nint IntPointer => Handle.IntPointer;

    public void RevealCoveringTaskbar(ScreenRect onScreen) =>
        WindowPlacementOperations.PinTopmostAt(OwnedWindowConversion.AsWindow(this), onScreen.TopLeft);

    public void RevealBehindTaskbar(ScreenRect onScreen) =>
        WindowPlacementOperations.MoveTo(OwnedWindowConversion.AsWindow(this), onScreen.TopLeft);

    public void Conceal(ScreenRect offScreen) =>
        WindowPlacementOperations.MoveTo(OwnedWindowConversion.AsWindow(this), offScreen.TopLeft);
}

// The slide host's native window class, on a STATIC base.
internal sealed class SlideHostWindowClass : NativeWindowClass<SlideHostWindow>
{
    /// <summary>
    /// A built-in STATIC class is used, so no window procedure of its own is registered.
    /// </summary>
    protected override string ClassName => "STATIC";

    /// <summary>
    /// Popup with no activation, no redirection bitmap (content comes from composition only), tool
    /// window (kept off the taskbar and Alt+Tab) and topmost.
    /// </summary>
    protected override WindowsSubstrate.Abstractions.WindowSystem.WindowStyles Styles =>
        new(Vanara.PInvoke.User32.WindowStyles.WS_POPUP |
            Vanara.PInvoke.User32.WindowStyles.WS_VISIBLE,
            Vanara.PInvoke.User32.WindowStylesEx.WS_EX_NOACTIVATE |
            Vanara.PInvoke.User32.WindowStylesEx.WS_EX_NOREDIRECTIONBITMAP |
            Vanara.PInvoke.User32.WindowStylesEx.WS_EX_TOOLWINDOW |
            Vanara.PInvoke.User32.WindowStylesEx.WS_EX_TOPMOST);

    protected override SlideHostWindow NewWindow(WindowsShellFacade.WindowHandles.OwnedWindowHandle handle) => new(handle);

    /// <summary>
    /// Screen coordinates are truncated to whole pixels for window creation.
    /// </summary>
    public SlideHostWindow CreateAt(ScreenRect area) =>
        Create(null, (int)area.Left, (int)area.Top, (int)area.Width, (int)area.Height);
}
