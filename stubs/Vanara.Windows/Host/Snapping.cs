// Stand-in for the shell's window snapping (Snap, Win+arrow keys): Explorer arranges the foreground window
// on its monitor, and user32 reports a window so placed as arranged until it is placed otherwise.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

public sealed partial class DesktopHost
{
    private const int VkLeft = 0x25, VkUp = 0x26, VkRight = 0x27, VkDown = 0x28;

    /// <summary>
    /// What Explorer does with a Win+arrow press: Left/Right snap the foreground window to that half of its
    /// monitor's work area, Up maximizes (restores a minimized window), Down restores an arranged or maximized
    /// window and minimizes a normal one. True when the shell took the key (the app never sees it).
    /// </summary>
    private bool ShellSnapLocked(int virtualKey)
    {
        if (!(_keys[0x5B] || _keys[0x5C]) || virtualKey is < VkLeft or > VkDown) return false;
        if (Foreground is not { } window || IsShell(window) || !IsSeen(window)) return true;
        // The window's own thread carries out the move the shell asks of it.
        using var _ = ActAs(window.ProcessId, window.ThreadId);
        var before = Snapshot(window);
        switch (virtualKey)
        {
            case VkLeft or VkRight when !window.IsMinimized:
                var work = MonitorNearest(window.Rect).Work;
                if (!window.IsMaximized && !window.Arranged) window.NormalRect = window.Rect;
                window.Style &= ~Ws.Maximize;
                var half = work.Width / 2;
                window.Rect = virtualKey == VkLeft
                    ? new RECT(work.left, work.top, work.left + half, work.bottom)
                    : new RECT(work.right - half, work.top, work.right, work.bottom);
                window.Arranged = true;
                break;
            case VkUp:
                if (window.IsMinimized) NormalizeLocked(window);
                else MaximizeLocked(window);
                break;
            case VkDown:
                if (window.IsMaximized || window.Arranged) NormalizeLocked(window);
                else MinimizeLocked(window);
                break;
        }
        ReportChangesLocked(window, before);
        if (window.IsMinimized && Foreground == window) ActivateNextLocked(except: window);
        return true;
    }

    /// <summary>IsWindowArranged: whether the shell snapped the window and nothing has placed it since.</summary>
    internal bool IsArranged(HWND handle)
    {
        lock (Sync) return FindOrFail(handle) is { Arranged: true };
    }
}
