// Stand-in for Vanara.PInvoke.User32's system functions (user32.dll): metrics, parameters and monitors of
// the in-memory display, MessageBox (written to standard error, answered with its default button), GetDC.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vanara.Windows.Host;

namespace Vanara.PInvoke;

public static partial class User32
{
    public static int GetSystemMetrics(SystemMetric nIndex) => Host.SystemMetric((int)nIndex);

    /// <summary>SPI_GETWORKAREA (a <see cref="RECT"/>: the primary monitor's work area) and SPI_GETDROPSHADOW (a bool).</summary>
    public static bool SystemParametersInfo<T>(SPI uiAction, out T pvParam) where T : struct
    {
        pvParam = default;
        switch (uiAction)
        {
            case SPI.SPI_GETWORKAREA when typeof(T) == typeof(RECT):
                var work = Host.PrimaryWorkArea();
                pvParam = Unsafe.As<RECT, T>(ref work);
                return true;
            case SPI.SPI_GETDROPSHADOW when typeof(T) == typeof(bool):
                var shadows = Host.ShowsDropShadows;
                pvParam = Unsafe.As<bool, T>(ref shadows);
                return true;
            default:
                Marshal.SetLastPInvokeError(87);
                return false;
        }
    }

    public static bool EnumDisplayMonitors(HDC hdc, [In, Optional] PRECT? lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData)
    {
        foreach (var monitor in Host.MonitorsForEnumeration())
            if (!lpfnEnum(monitor.Handle, hdc, monitor.Bounds, dwData)) return false;
        return true;
    }

    public static bool GetMonitorInfo(HMONITOR hMonitor, ref MONITORINFO lpmi)
    {
        if (lpmi.cbSize != Marshal.SizeOf<MONITORINFO>())
        {
            Marshal.SetLastPInvokeError(87);
            return false;
        }
        if (!Host.MonitorInfo(hMonitor.DangerousGetHandle(), out var bounds, out var work, out var primary)) return false;
        lpmi.rcMonitor = bounds;
        lpmi.rcWork = work;
        lpmi.dwFlags = primary ? MonitorInfoFlags.MONITORINFOF_PRIMARY : 0;
        return true;
    }

    /// <summary>A device context over the screen (<see cref="HWND.NULL"/>) or a window's area; dispose to release it.</summary>
    public static Gdi32.SafeHDC GetDC(HWND ptr) => new(Host.GetDC(ptr));

    /// <summary>
    /// Shows the message box as one line on standard error and answers with its default button
    /// (the first, unless MB_DEFBUTTON2..4 names another).
    /// </summary>
    public static MB_RESULT MessageBox(HWND hWnd, string? lpText, string? lpCaption, MB_FLAGS uType)
    {
        if (!hWnd.IsNull && !IsWindow(hWnd))
        {
            Marshal.SetLastPInvokeError(1400);
            return 0;
        }
        (string Name, int Id)[] buttons = ((uint)uType & 0xF) switch
        {
            1 => [("OK", 1), ("Cancel", 2)],
            2 => [("Abort", 3), ("Retry", 4), ("Ignore", 5)],
            3 => [("Yes", 6), ("No", 7), ("Cancel", 2)],
            4 => [("Yes", 6), ("No", 7)],
            5 => [("Retry", 4), ("Cancel", 2)],
            6 => [("Cancel", 2), ("Try Again", 10), ("Continue", 11)],
            _ => [("OK", 1)],
        };
        var defaultIndex = (int)(((uint)uType & 0xF00) >> 8);
        var answer = buttons[defaultIndex < buttons.Length ? defaultIndex : 0];
        DesktopLog.Write($"message box \"{lpCaption ?? "Error"}\" [{string.Join("/", buttons.Select(it => it.Name))}]: {lpText} -> {answer.Name}");
        return (MB_RESULT)answer.Id;
    }
}
