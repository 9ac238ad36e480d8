using Sentry;
using System;
using System.IO;

namespace Quaviren.Telemetry.Sinks;

/// <summary>
/// The one place that names the vendor: reporting aimed at Sentry's hosted
/// instance. PII stays off. When the reporting switch is off, a hook that
/// drops every event is registered in place of the one that attaches the
/// session log.
/// </summary>
internal static class SentryBackend
{
    // The hosted instance; the client key only permits submitting events.
    private const string Dsn =
        "https://public-key-placeholder@o0.ingest.de.sentry.io/0";

    /// <summary>
    /// The reporting options, whole: DSN, environment, release, and PII off.
    /// </summary>
    internal static SentryOptions ReportTargetingOptions() => new()
    {
        Dsn = Dsn,
        Environment = TelemetryChannels.Configuration.IsInstalledBuild
            ? "production"
            : "development",
        Release = "quaviren@" + TelemetryChannels.Configuration.BuildVersion,
        SendDefaultPii = false
    };

    /// <summary>
    /// Starts the hosted backend, wired straight to the configuration's two
    /// flags: with automatic reporting on, this run's session log is attached
    /// to every crash report, otherwise every event is dropped; usage
    /// information turns on session tracking and metrics. The offline cache
    /// lives under the diagnostics directory. Shutdown waits briefly because
    /// the process is usually about to end when this disposes.
    /// </summary>
    internal static IDisposable Start(TelemetryConfiguration configuration)
    {
        // Environment and release come from TelemetryChannels.Configuration, the same object Begin
        // stored before calling here.
        SentryOptions options = ReportTargetingOptions();

        // Usage information means operational metrics: session tracking
        // rides with the metrics.
        options.AutoSessionTracking = configuration.UsageInformationEnabled;
        options.EnableMetrics = configuration.UsageInformationEnabled;

        options.CacheDirectoryPath = OfflineCacheDirectory(configuration);
        // Two seconds caps how long disposing the returned handle waits to flush queued reports.
        options.ShutdownTimeout = System.TimeSpan.FromSeconds(2);

        // Exactly one BeforeSend hook is registered, chosen once from the flag when the backend
        // starts.
        if (configuration.AutomaticReportingEnabled)
        {
            options.SetBeforeSend(AttachSessionLogToCrashes);
        }
        else
        {
            options.SetBeforeSend(DropEveryAutomaticReport);
        }

        // The returned handle owns the process-global client; disposing it shuts the SDK down.
        return SentrySdk.Init(options);
    }

    /// <summary>
    /// BeforeSend hook for the crash channel: fatal events get the session
    /// log attached. The attachment is path-based, read from the log's
    /// current file when the report is captured.
    /// </summary>
    internal static SentryEvent AttachSessionLogToCrashes(SentryEvent report, SentryHint hint)
    {
        // Only fatal events carry the log; every other event passes on unchanged.
        if (report.Level == SentryLevel.Fatal)
        {
            hint.AddAttachment(TelemetryChannels.SessionLog.CurrentFile);
        }
        return report;
    }

    /// <summary>
    /// BeforeSend hook installed while automatic reporting is off: drops
    /// every event handed to the SDK.
    /// </summary>
    internal static SentryEvent DropEveryAutomaticReport(SentryEvent report, SentryHint hint) => null;

    /// <summary>
    /// Example: a diagnostics directory of C:\diag gives C:\diag\error-reporting-cache.
    /// </summary>
    private static string OfflineCacheDirectory(TelemetryConfiguration configuration)
    {
        // The cache is its own child of the diagnostics directory.
        return Path.Combine(configuration.DiagnosticsDirectory, "error-reporting-cache");
    }
}
