using System;
using Quaviren.Telemetry.Analytics;
using Quaviren.Telemetry.Analytics.Events;

namespace Quaviren.Telemetry.Metrics;

/// <summary>
/// Times how long a "move window one desktop over then follow" command takes — from the
/// moment the hotkey is pressed until the desktop switch begins to glide. Covers both when
/// no window was carried, and when the foreground window was picked up to carry.
///
/// The timer is cancelled when the switch does not start a fresh glide: a running glide is
/// extended, the switch completes without a glide, the window moves instantly, there is
/// nothing to move, or the destination is outside the grid.
/// </summary>
public sealed class SwitchOneDesktopOverHotkeyTriggeredToGlideStart : DurationMetric, IDisposable
{
    private readonly Compze.Teventive.ITeventSubscriber<IAnalyticsEvent> _subscription;

    public SwitchOneDesktopOverHotkeyTriggeredToGlideStart(
        AnalyticsEventBus analyticsEventBus,
        MetricResultsPublisher resultsPublisher)
        : base("hotkey.switch-one-desktop-over-to-glide-start", resultsPublisher)
    {
        // Both hotkey variants start the same timer. The attribute comes from which glide variant
        // started, not which hotkey was pressed, so a carrying hotkey followed by a non-carrying
        // glide is reported as "no". Any of the five cancelling events discards the timing, so
        // only a fresh glide records a duration.
        _subscription = analyticsEventBus.Subscribe()
            .For<IAnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver.CarryingNoWindow>(
                _ => Start())
            .For<IAnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver.CarryingForegroundWindow>(
                _ => Start())
            .For<IAnalyticsEvent.DesktopSwitch.Glide.Started.CarryingNoWindow>(
                _ => Complete(new MetricAttribute("carrying-foreground-window", "no")))
            .For<IAnalyticsEvent.DesktopSwitch.Glide.Started.CarryingForegroundWindow>(
                _ => Complete(new MetricAttribute("carrying-foreground-window", "yes")))
            .For<IAnalyticsEvent.DesktopSwitch.GlideExtended>(_ => Cancel())
            .For<IAnalyticsEvent.DesktopSwitch.CompletedWithoutGlide>(_ => Cancel())
            .For<IAnalyticsEvent.WindowMove.Instant>(_ => Cancel())
            .For<IAnalyticsEvent.WindowMove.NothingToMove>(_ => Cancel())
            .For<IAnalyticsEvent.DesktopSwitch.RequestToSwitchToDesktopOutsideGridAborted>(_ => Cancel());
    }

    /// <summary>
    /// Releases the subscription made in the constructor, the only resource this metric holds.
    /// </summary>
    public void Dispose() => _subscription.Dispose();
}
