/*
 * Watches virtual-desktop events from the event bus and, while a baseline is tracked, asks the
 * supervisor to restart the worker once the live desktops no longer match it. Created, destroyed,
 * renamed and reordered events all lead to the same check, which is posted to the UI thread. The
 * baseline is shared under a monitor, set by TrackFrom and cleared by StopTracking or Dispose.
 */
using Compze.Internals.Logging;
using Compze.Threading;
using Quaviren.Events;
using Quaviren.WindowsSubstrate.Abstractions.Events.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Avalonia.Threading;

namespace Quaviren.Supervisor.Supervision;

internal sealed class ExternalDesktopChangeWatcher : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<ExternalDesktopChangeWatcher>();
    private readonly Dispatcher _uiThread = Dispatcher.UIThread;
    private readonly IVirtualDesktops _desktops;
    private readonly IMonitor _monitor = IMonitor.New();
    private readonly IDisposable _desktopEventSubscription;
    private readonly Supervisor _supervisor;
    /// <summary>
    /// Null means nothing is tracked, so desktop events are ignored.
    /// </summary>
    private ImposedDesktopConfiguration? _baseline;

    public ExternalDesktopChangeWatcher(IVirtualDesktops desktops, Supervisor supervisor, EventBus eventBus)
    {
        _desktops = desktops;
        _supervisor = supervisor;
        _desktopEventSubscription = eventBus.Subscribe()
            .For<IVirtualDesktopEvent.Created>(_ => RestartIfChangedExternally())
            .For<IVirtualDesktopEvent.Destroyed>(_ => RestartIfChangedExternally())
            .For<IVirtualDesktopEvent.Renamed>(_ => RestartIfChangedExternally())
            .For<IVirtualDesktopEvent.Reordered>(_ => RestartIfChangedExternally());
    }

    public void TrackFrom(ImposedDesktopConfiguration baseline)
    {
        _monitor.Locked(() => _baseline = baseline);
    }

    public void StopTracking()
    {
        _monitor.Locked(() => _baseline = null);
    }

    private void RestartIfChangedExternally()
    {
        // The check runs later on the UI thread and reads the baseline current at that moment, so
        // a StopTracking in between makes it return early.
        _uiThread.Post(() =>
        {
            var baseline = _monitor.Locked(() => _baseline);
            if (baseline is null) return;

            if (!baseline.WasChangedExternally(_desktops.ObserveDesktops())) return;

            Log.Info("The desktops were changed outside Quaviren; restarting the worker to put the configuration back.");
            _supervisor.RequestWorkerRestartForExternalDrift();
        });
    }

    public void Dispose()
    {
        // Cleared before unsubscribing so that checks already posted also return without a
        // restart.
        _monitor.Locked(() => _baseline = null);
        _desktopEventSubscription.Dispose();
    }
}
