/*
 * Window queries over top-level and child windows. They cover enumeration, visibility, the
 * minimized, maximized and arranged states, ancestry and owner, styles, text, class name and
 * rectangle. They also give the process id, hit-test at a point and find windows by class name.
 */
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

public interface IWindowSystemReads
{
    IReadOnlyList<HWND> EnumerateTopLevelWindows();

    bool IsWindowVisible(HWND window);

    bool IsIconic(HWND window);

    bool IsZoomed(HWND window);

    bool IsWindowArranged(HWND window);

    HWND GetAncestor(HWND window, User32.GetAncestorFlag ancestor);

    HWND GetDesktopWindow();

    User32.WindowStyles GetWindowStyle(HWND window);

    User32.WindowStylesEx GetWindowExStyle(HWND window);

    string GetWindowText(HWND window);

    /// <summary>
    /// The bool reports whether rect was filled.
    /// </summary>
    bool GetWindowRect(HWND window, out RECT rect);

    string GetClassName(HWND window);

    HWND GetOwner(HWND window);

    uint GetWindowProcessId(HWND window);

    HWND WindowFromPoint(POINT point);

    HWND FindWindow(string className);

    HWND FindWindowEx(HWND parent, HWND childAfter, string className);

    IReadOnlyList<HWND> EnumerateChildWindows(HWND parent);
}
