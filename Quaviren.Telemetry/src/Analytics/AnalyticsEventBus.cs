/*
 * Fans analytics events out in-process: Publish logs each event, then dispatches it to subscribers
 * registered through Subscribe, and the dispatcher is configured to ignore events nobody handles.
 */
using Compze.Internals.Logging;
using Compze.Teventive;
using Quaviren.Telemetry.Analytics.Events;

namespace Quaviren.Telemetry.Analytics;

public class AnalyticsEventBus
{
    private static readonly ILogger Log = CompzeLogger.For<AnalyticsEventBus>();

    private readonly IMutableTeventDispatcher<IAnalyticsEvent> _dispatcher =
        IMutableTeventDispatcher<IAnalyticsEvent>.New(TeventDispatcherConfig.IgnoreAllUnhandled);

    internal ITeventSubscriber<IAnalyticsEvent> Subscribe() => _dispatcher.Register();

    public void Publish(IAnalyticsEvent @event)
    {
        // Strips the namespace and its dot, so a nested event logs as
        // IAnalyticsEvent+HotkeyPressed+ToggleGrid+Stitched.
        Log.Debug($"analytics event: {@event.GetType().FullName![(@event.GetType().Namespace!.Length + 1)..]}");

        _dispatcher.Dispatch(@event);
    }
}
