/*
 * Window placement: shows a window with a command, reads and writes its WINDOWPLACEMENT, and
 * positions it with SetWindowPos relative to insertAfter using flags. It also reads the primary
 * work area.
 */
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

public interface IWindowSystemPlacement
{
    void ShowWindow(HWND window, ShowWindowCommand command);

    User32.WINDOWPLACEMENT GetWindowPlacement(HWND window);

    void SetWindowPlacement(HWND window, ref User32.WINDOWPLACEMENT placement);

    void SetWindowPos(HWND window, HWND insertAfter, int x, int y, int cx, int cy, User32.SetWindowPosFlags flags);

    RECT GetPrimaryWorkArea();
}
