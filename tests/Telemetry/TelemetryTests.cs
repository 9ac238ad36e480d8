using Quaviren.Telemetry;
using Quaviren.Telemetry.Analytics;
using Quaviren.Telemetry.Analytics.Events.Implementation;
using Quaviren.Telemetry.Metrics;
using Quaviren.Telemetry.Sinks;
using Quaviren.Geometry;
using Sentry;

namespace Quaviren.Tests.Telemetry;

public sealed class TelemetryTests : IDisposable
{
    private readonly string _diagnostics = Directory.CreateTempSubdirectory("quaviren-diagnostics-").FullName;

    private TelemetryConfiguration Consents(bool automaticReporting, bool usageInformation, bool installed = false) => new()
    {
        AutomaticReportingEnabled = automaticReporting,
        UsageInformationEnabled = usageInformation,
        IsInstalledBuild = installed,
        BuildVersion = "1.4.0",
        DiagnosticsDirectory = _diagnostics,
    };

    private sealed class SessionLog(string file) : ISessionLog
    {
        public string CurrentFile => file;
        public void Flush() { }
    }

    [Fact]
    public void With_both_consents_off_no_reporting_backend_starts()
    {
        using (TelemetryChannels.Begin(Consents(false, false), new SessionLog("session.log")))
        {
            Assert.False(SentrySdk.IsEnabled);
        }
    }

    [Fact]
    public void With_automatic_reporting_on_the_error_reporting_channel_runs_until_its_handle_is_disposed()
    {
        using (TelemetryChannels.Begin(Consents(true, false, installed: true), new SessionLog("session.log")))
        {
            Assert.True(SentrySdk.IsEnabled);
            var target = SentryBackend.ReportTargetingOptions();
            Assert.Equal(("production", "quaviren@1.4.0", false), (target.Environment, target.Release, target.SendDefaultPii));
            Assert.StartsWith("https://", target.Dsn);
        }
        Assert.False(SentrySdk.IsEnabled);
        TelemetryChannels.Begin(Consents(false, false, installed: false), new SessionLog("session.log")).Dispose();
        Assert.Equal("development", SentryBackend.ReportTargetingOptions().Environment);
    }

    [Fact]
    public void Crash_reports_carry_the_session_log_and_with_reporting_off_every_automatic_report_is_dropped()
    {
        TelemetryChannels.Begin(Consents(false, false), new SessionLog(Path.Combine(_diagnostics, "session.log"))).Dispose();
        var attached = new Dictionary<SentryLevel, string[]>();
        using (SentrySdk.Init(options =>
        {
            options.Dsn = "https://key@sentry.invalid/1";
            options.SendClientReports = false;
            // The backend's hook runs inside the SDK's pipeline; the test then drops the report.
            options.SetBeforeSend((report, hint) =>
            {
                SentryBackend.AttachSessionLogToCrashes(report, hint);
                attached[report.Level!.Value] = hint.Attachments.Select(it => it.FileName).ToArray();
                return null;
            });
        }))
        {
            SentrySdk.CaptureEvent(new SentryEvent { Level = SentryLevel.Fatal });
            SentrySdk.CaptureEvent(new SentryEvent { Level = SentryLevel.Warning });
        }

        Assert.Equal(["session.log"], attached[SentryLevel.Fatal]);
        Assert.Empty(attached[SentryLevel.Warning]);
        Assert.Null(SentryBackend.DropEveryAutomaticReport(new SentryEvent { Level = SentryLevel.Fatal }, new SentryHint()));
    }

    [Fact]
    public void A_duration_metric_measures_from_its_start_event_to_its_end_event_and_is_dropped_when_cancelled()
    {
        var emitted = new List<SentryMetric>();
        using (SentrySdk.Init(options =>
        {
            options.Dsn = "https://key@sentry.invalid/1";
            options.EnableMetrics = true;
            options.SendClientReports = false;
            options.SetBeforeSendMetric(metric => { lock (emitted) emitted.Add(metric); return null; });
        }))
        {
            var bus = new AnalyticsEventBus();
            using var metric = new SwitchOneDesktopOverHotkeyTriggeredToGlideStart(bus, new MetricResultsPublisher());

            bus.Publish(new AnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver.CarryingNoWindow(Direction.Right));
            Thread.Sleep(30);
            bus.Publish(new AnalyticsEvent.DesktopSwitch.Glide.Started.CarryingNoWindow());
            bus.Publish(new AnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver.CarryingForegroundWindow(Direction.Left));
            bus.Publish(new AnalyticsEvent.DesktopSwitch.Glide.Extended());
            bus.Publish(new AnalyticsEvent.DesktopSwitch.Glide.Started.CarryingForegroundWindow());
            SentrySdk.Flush(TimeSpan.FromSeconds(5));
        }

        var result = Assert.Single(emitted);
        Assert.Equal("hotkey.switch-one-desktop-over-to-glide-start", result.Name);
        Assert.True(result.TryGetValue<double>(out var milliseconds) && milliseconds >= 30, $"{milliseconds} ms");
    }

    public void Dispose() => Directory.Delete(_diagnostics, recursive: true);
}
