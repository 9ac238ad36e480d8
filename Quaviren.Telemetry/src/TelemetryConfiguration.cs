namespace Quaviren.Telemetry;

/// <summary>
/// The engineer's telemetry decisions: automatic error reporting and usage
/// information. Both off builds no backend at all.
/// </summary>
public sealed record TelemetryConfiguration
{
    /// <summary>
    /// Off does not stop the backend when usage information is on; every event is then dropped by
    /// the BeforeSend hook.
    /// </summary>
    public required bool AutomaticReportingEnabled { get; init; }

    /// <summary>
    /// One switch drives both session tracking and metrics.
    /// </summary>
    public required bool UsageInformationEnabled { get; init; }

    /// <summary>
    /// Whether the running bits are an installed build. An installed build
    /// reports under the production environment, any other build under
    /// development.
    /// </summary>
    public required bool IsInstalledBuild { get; init; }

    /// <summary>
    /// The version this copy identifies as in every event report.
    /// </summary>
    public required string BuildVersion { get; init; }

    /// <summary>
    /// The diagnostics directory. Offline reporting's cache lives in a child
    /// of it.
    /// </summary>
    public required string DiagnosticsDirectory { get; init; }
}
