/*
 * Foreground, focus and capture operations: reads the foreground window and its thread's GUI info,
 * which may be null, switches to a window, sends cancel mode with a timeout, and sets focus and
 * capture.
 */
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

public interface IWindowSystemForegroundFocusCapture
{
    HWND GetForegroundWindow();

    void SwitchToThisWindow(HWND window);

    User32.GUITHREADINFO? GetForegroundThreadGuiInfo();

    void SendCancelModeWithTimeout(HWND window, uint timeoutMilliseconds);

    void SetFocus(HWND window);

    void SetCapture(HWND window);

    void ReleaseCapture();
}
