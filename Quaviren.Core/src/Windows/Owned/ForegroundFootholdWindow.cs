/*
 * Defines a visible one-by-one popup window built on the system STATIC control class, with the
 * tool-window extended style that keeps it off the taskbar and Alt+Tab; CreateOffScreen places it
 * at (-30000, -30000) without a parent.
 */
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

namespace Quaviren.Core.Windows.Owned;

public sealed class ForegroundFootholdWindow : StaticWindow
{
    internal ForegroundFootholdWindow(OwnedWindowHandle handle) : base(handle) { }
}

public sealed class ForegroundFootholdWindowClass : NativeWindowClass<ForegroundFootholdWindow>
{
    protected override string ClassName => "STATIC";

    protected override WindowStyles Styles => new(Vanara.PInvoke.User32.WindowStyles.WS_POPUP | Vanara.PInvoke.User32.WindowStyles.WS_VISIBLE, Vanara.PInvoke.User32.WindowStylesEx.WS_EX_TOOLWINDOW);

    protected override ForegroundFootholdWindow NewWindow(OwnedWindowHandle handle) => new(handle);

    public ForegroundFootholdWindow CreateOffScreen() => Create(parent: null, -30_000, -30_000, 1, 1);
}
