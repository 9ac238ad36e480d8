/*
 * Template for creating owned native windows. Subclasses supply a class name, styles and a wrapper
 * factory. Create builds the native handle through the ambient owned-window fabric, wraps it, and
 * registers it as one of this process's own windows. It then runs the OnCreated hook.
 */
using Compze.Contracts;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Vanara.PInvoke;

namespace Quaviren.Core.Windows.Owned;

public abstract class NativeWindowClass<TWindow> where TWindow : OwnedWindow
{
    protected abstract string ClassName { get; }
    protected abstract WindowStyles Styles { get; }
    protected TWindow Create(WindowHandle? parent, int x, int y, int width, int height)
    {
        // a parent is only accepted for child-window styles
        Checked.True(parent is null || Styles.Standard.HasFlag(User32.WindowStyles.WS_CHILD));

        var window = NewWindow(NewHandle(parent, x, y, width, height));
        // Registering before OnCreated means a registry lookup made from the hook mints this
        // window as a NonManagedQuavirenWindow rather than as a managed one.
        NonManagedQuavirenWindows.Current.Register(window);
        OnCreated(window);
        return window;
    }

    protected abstract TWindow NewWindow(OwnedWindowHandle handle);

    protected virtual void OnCreated(TWindow window) { }

    // creates the native window through the ambient owned-window fabric
    private protected virtual OwnedWindowHandle NewHandle(WindowHandle? parent, int x, int y, int width, int height)
    {
        IOwnedWindowFabric fabric = IOwnedWindowFabric.Current;
        var hwnd = fabric.CreateWindow(ClassName, Styles, parent?.Hwnd ?? HWND.NULL, x, y, width, height);
        return new OwnedWindowHandle(hwnd, fabric);
    }
}
