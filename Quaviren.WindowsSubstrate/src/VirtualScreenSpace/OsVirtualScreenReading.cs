using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Displays;
using Vanara.PInvoke;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.WindowsSubstrate.VirtualScreenSpace;

/// <summary>Reads the virtual screen — its bounding rectangle and every monitor — from Windows as it is now.</summary>
[AntiCorruptionLayer]
public static class OsVirtualScreenReading
{
    /// <summary>A snapshot: later monitor changes need a new reading.</summary>
    public static VirtualScreen Take()
    {
        var bounds = new ScreenRect(
            new ScreenPoint(Metric(User32.SystemMetric.SM_XVIRTUALSCREEN), Metric(User32.SystemMetric.SM_YVIRTUALSCREEN)),
            new ScreenSize(Metric(User32.SystemMetric.SM_CXVIRTUALSCREEN), Metric(User32.SystemMetric.SM_CYVIRTUALSCREEN)));
        return new VirtualScreen(bounds, [.. DisplayMonitors.Read().Select(monitor =>
            new Monitor(ScreenRect.From(monitor.Bounds), ScreenRect.From(monitor.WorkArea), monitor.IsPrimary))]);
    }

    private static int Metric(User32.SystemMetric metric) => User32.GetSystemMetrics(metric);
}
