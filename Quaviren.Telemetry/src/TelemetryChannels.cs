using Quaviren.Telemetry.Sinks;
using System;

namespace Quaviren.Telemetry;

/// <summary>
/// The telemetry channels. Automatic error reporting switches against
/// <see cref="TelemetryConfiguration.AutomaticReportingEnabled"/>: crashes
/// arrive with the session log attached. Usage information switches against
/// <see cref="TelemetryConfiguration.UsageInformationEnabled"/>.
/// </summary>
public static class TelemetryChannels
{
    private static TelemetryConfiguration? _configuration;
    private static ISessionLog? _sessionLog;

    /// <summary>
    /// Throws instead of yielding null, so a use before Begin fails at that access.
    /// </summary>
    internal static TelemetryConfiguration Configuration =>
        _configuration ?? throw NotBegun();

    internal static ISessionLog SessionLog =>
        _sessionLog ?? throw NotBegun();

    private static InvalidOperationException NotBegun() =>
        new("TelemetryChannels.Begin must run at process startup before anything here is used.");

    /// <summary>
    /// A handle that disposes to nothing, returned when no telemetry backend
    /// starts: the engineer switched both channels off.
    /// </summary>
    private static readonly IDisposable InertHandle = new NothingToDispose();

    private sealed class NothingToDispose : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Starts whichever backends the switches ask for and returns the one
    /// handle that owns them. The backends are process-global, so this runs
    /// at process startup before anything else here is used.
    /// </summary>
    public static IDisposable Begin(
        TelemetryConfiguration configuration,
        ISessionLog sessionLog)
    {
        // Stored before any backend starts: SentryBackend.ReportTargetingOptions reads
        // Configuration and the crash hook reads SessionLog, and both throw until these fields are
        // set.
        _configuration = configuration;
        _sessionLog = sessionLog;

        // With both switches false no Sentry client is initialised, and the returned handle
        // disposes to nothing.
        return configuration == null || configuration.AutomaticReportingEnabled || configuration.UsageInformationEnabled
            ? SentryBackend.Start(configuration)
            : InertHandle;
    }
}
