// Stand-in for the Sentry.Serilog package (not served): the options the code sets on the sink.
using Serilog.Events;

namespace Sentry.Serilog;

public sealed class SentrySerilogOptions
{
    /// <summary>Whether the sink starts the SDK itself. This stand-in never does: it uses the client started elsewhere.</summary>
    public bool InitializeSdk { get; set; } = true;

    /// <summary>Log events at or above this level are kept as breadcrumbs.</summary>
    public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;

    /// <summary>Log events at or above this level are captured as events.</summary>
    public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
}
