using Compze.Abstractions.Tessaging.Public;
using Quaviren.Events;
using Quaviren.Events.Windows;
using Quaviren.Core.EventsEX;
using Quaviren.Core.Threading;
using Quaviren.WindowsShellFacade.Events;
using Quaviren.WindowsSubstrate.Abstractions.Events.Windows;

namespace Quaviren.Core.Windows.Registry;

/// <summary>
///     The cross-process restack finding: recaptures the platform stacking order into the registry through
///     <see cref="WindowRegistry.RereadZOrderFromOs" /> and publishes <see cref="WindowEvent.Restacked" /> on the bus.
///     It carries no decision about whether a restack matters; consumers decide that.
/// </summary>
public sealed class RestackPublisher : IDisposable
{
    private readonly EventBus _eventBus;
    private readonly WindowRegistry _windowRegistry;
    private readonly IUiThread _uiThread;

    private readonly IDisposable _subscription;

    public RestackPublisher(EventBus eventBus, WindowRegistry windowRegistry, IUiThread uiThread)
    {
        _eventBus = eventBus;
        _windowRegistry = windowRegistry;
        _uiThread = uiThread;

        // Two triggers, one announcement. A restack changes the stacking order without changing visibility, so it is
        // announced on its own; a window becoming the foreground window is raised in the stack as well.
        _subscription = eventBus.Subscribe()
            .For<IWindowHandleEvent.ReStacked>(it => Announce(it.Window))
            .For<IWinEventReport.BecameForegroundWindow>(it => Announce(it.Window));
    }

    public void Dispose() => _subscription.Dispose();

    /// <summary>
    /// A foreground change and a restack report both go through this method, so one burst can
    /// announce the same window twice; consumers must tolerate repeats.
    /// </summary>
    private void Announce(WindowsShellFacade.WindowHandles.WindowHandle window)
    {
        // The recapture runs on the UI thread, before the viewers are told, so a viewer's synchronous re-read sees the
        // new stacking order.
        UiThreadOperations.Run(_uiThread, () =>
        {
            // The z-order is reread first; publishing before it would let a viewer's synchronous
            // read see the old stacking order.
            _windowRegistry.RereadZOrderFromOs();
            _eventBus.Publish(new WindowEvent.Restacked(window));
        });
    }
}
