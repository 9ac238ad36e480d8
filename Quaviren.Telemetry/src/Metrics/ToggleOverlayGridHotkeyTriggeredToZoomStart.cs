/*
 * Times the span from a toggle-grid hotkey press to the start of the overlay's open animation.
 * Either hotkey event starts the timer, and an open-animation event completes it, tagged with the
 * grid type. A reveal without zoom, a close animation or a mid-close reopen cancels it instead.
 */
using Compze.Teventive;
using Quaviren.Telemetry.Analytics;
using Quaviren.Telemetry.Analytics.Events;

namespace Quaviren.Telemetry.Metrics;

public sealed class ToggleOverlayGridHotkeyTriggeredToZoomStart : DurationMetric, IDisposable
{
    public ToggleOverlayGridHotkeyTriggeredToZoomStart(AnalyticsEventBus analyticsEventBus, MetricResultsPublisher resultsPublisher) : base("hotkey.toggle-grid-to-animation-start", resultsPublisher)
    {
        // Both hotkey variants start the same timer, so grid-type comes from which open animation
        // completes it, not from the key pressed.
        _subscription = analyticsEventBus
            .Subscribe()
            .For<IAnalyticsEvent.HotkeyPressed.ToggleGrid.Stitched>(
                _ => Start()
            )
            .For<IAnalyticsEvent.HotkeyPressed.ToggleGrid.PerMonitor>(
                _ => Start()
            )
            .For<IAnalyticsEvent.Overlay.OpenAnimationStarted.Stitched>(
                _ => Complete(new MetricAttribute("grid-type", "stitched"))
            )
            .For<IAnalyticsEvent.Overlay.OpenAnimationStarted.PerMonitor>(
                _ => Complete(new MetricAttribute("grid-type", "per-monitor"))
            )
            .For<IAnalyticsEvent.Overlay.RevealedWithoutZoom>(
                _ => Cancel()
            )
            .For<IAnalyticsEvent.Overlay.CloseAnimationStarted>(
                _ => Cancel()
            )
            .For<IAnalyticsEvent.Overlay.ReopenedMidClose>(
                _ => Cancel()
            );
    }

    /// <summary>
    /// Ends the subscription so the handlers stop reacting to later events.
    /// </summary>
    public void Dispose() => _subscription.Dispose();

    private readonly ITeventSubscriber<IAnalyticsEvent> _subscription;
}
