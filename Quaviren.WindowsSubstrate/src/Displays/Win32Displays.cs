using Quaviren.Events;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.Displays;
using Quaviren.WindowsSubstrate.Abstractions.Events.Displays;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Messaging;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Displays;

/// <summary>
/// Reads the monitor configuration from Windows and publishes <see cref="DisplayEvent.ConfigurationChanged"/>
/// whenever Windows announces a change to it: a display change (monitors connected, removed, moved, resized)
/// or a change of a work area.
/// </summary>
[AntiCorruptionLayer]
public sealed class Win32Displays : IDisplays, IDisposable
{
    private readonly EventBus _eventBus;
    private readonly BroadcastReceiverWindow _broadcasts;

    public Win32Displays(EventBus eventBus)
    {
        _eventBus = eventBus;
        _broadcasts = new BroadcastReceiverWindow(OnBroadcast);
    }

    /// <summary>Every monitor in enumeration order, with its effective DPI (0 when Windows cannot tell it).</summary>
    public DisplayConfiguration ReadConfiguration() =>
        new([.. DisplayMonitors.Read().Select(monitor => new DisplayConfiguration.MonitorConfiguration(
            ScreenRect.From(monitor.Bounds),
            ScreenRect.From(monitor.WorkArea),
            monitor.IsPrimary,
            EffectiveDpiOf(monitor.Handle)))]);

    public ScreenSize PrimaryDisplaySize() =>
        new(User32.GetSystemMetrics(User32.SystemMetric.SM_CXSCREEN), User32.GetSystemMetrics(User32.SystemMetric.SM_CYSCREEN));

    public void Dispose() => _broadcasts.Dispose();

    private static uint EffectiveDpiOf(HMONITOR monitor) =>
        SHCore.GetDpiForMonitor(monitor, SHCore.MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out var dpi, out _).Succeeded ? dpi : 0;

    private void OnBroadcast(uint message, nint wParam, nint lParam)
    {
        // Taskbars that move or resize change a work area without any display change.
        var workAreaChanged = message == (uint)User32.WindowMessage.WM_SETTINGCHANGE && wParam == (nint)User32.SPI.SPI_SETWORKAREA;
        if (message == (uint)User32.WindowMessage.WM_DISPLAYCHANGE || workAreaChanged)
            _eventBus.Publish(new DisplayEvent.ConfigurationChanged());
    }
}
