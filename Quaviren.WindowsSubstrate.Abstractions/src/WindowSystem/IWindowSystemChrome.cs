/*
 * Sets a window's extended style and a named window property; SetProp returns a bool.
 */
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

public interface IWindowSystemChrome
{
    void SetWindowExStyle(HWND window, User32.WindowStylesEx value);

    bool SetProp(HWND window, string name, nint value);
}
