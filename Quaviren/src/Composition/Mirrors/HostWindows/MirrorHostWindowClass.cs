/*
 * Window class that produces mirror hosts on the system STATIC class, wraps each new handle in a
 * MirrorHostWindow and hides it from the OnCreated hook.
 */
using Quaviren.Core.Windows.Owned;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Vanara.PInvoke;

namespace Quaviren.Composition.Mirrors.HostWindows;

internal sealed class MirrorHostWindowClass : NativeWindowClass<MirrorHostWindow>
{
    protected override string ClassName => "STATIC";

    /// <summary>
    /// WS_EX_TOOLWINDOW keeps the host off the taskbar.
    /// </summary>
    protected override WindowStyles Styles => new(
        User32.WindowStyles.WS_OVERLAPPED,
        User32.WindowStylesEx.WS_EX_TOOLWINDOW);

    protected override MirrorHostWindow NewWindow(OwnedWindowHandle handle) => new(handle);

    protected override void OnCreated(MirrorHostWindow window) => window.HideAsMirrorHost();

    public MirrorHostWindow CreateCloaked() => Create(null, 0, 0, 0, 0);
}
