using System.Runtime.InteropServices;
using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Displays;

/// <summary>One monitor as Windows reports it: its whole rectangle and the part left to windows.</summary>
internal readonly record struct DisplayMonitor(HMONITOR Handle, RECT Bounds, RECT WorkArea, bool IsPrimary);

/// <summary>Reads the monitors of the virtual screen, in the order Windows enumerates them.</summary>
[AntiCorruptionLayer]
internal static class DisplayMonitors
{
    internal static IReadOnlyList<DisplayMonitor> Read()
    {
        List<DisplayMonitor> monitors = [];
        User32.EnumDisplayMonitors(HDC.NULL, null, (monitor, _, _, _) =>
        {
            var info = new User32.MONITORINFO { cbSize = (uint)Marshal.SizeOf<User32.MONITORINFO>() };
            // A monitor disconnected between the enumeration and this read is left out.
            if (User32.GetMonitorInfo(monitor, ref info))
                monitors.Add(new DisplayMonitor(monitor, info.rcMonitor, info.rcWork, info.dwFlags.HasFlag(User32.MonitorInfoFlags.MONITORINFOF_PRIMARY)));
            return true;
        }, IntPtr.Zero);
        return monitors;
    }
}
