/*
 * Creates the helper window that hosts mirrors, using the system STATIC class with the tool-window
 * extended style. Create is called with a null first argument and zeros. OnCreated hands each new
 * window to HideAsMirrorHost, which shows it without activation, cloaks it and keeps it out of
 * Live Preview.
 */
using Quaviren.Windowing;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.Composition.Mirrors;

internal sealed class MirrorHostWindowClass : NativeWindowClass<MirrorHostWindow>
{
    protected override string ClassName => "STATIC";

    protected override Windowing.WindowStyles Styles => new(0, WindowStylesEx.WS_EX_TOOLWINDOW);

    protected override MirrorHostWindow NewWindow(SafeHWND handle)
    {
        return new MirrorHostWindow(handle);
    }

    protected override void OnCreated(MirrorHostWindow window)
    {
        window.HideAsMirrorHost();
    }

    public MirrorHostWindow CreateCloaked()
    {
        return Create(null, 0, 0, 0, 0);
    }
}
