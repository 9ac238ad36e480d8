// Stand-in for the Sentry.Serilog package (not served): a Serilog sink that hands log events to
// the served Sentry SDK, as events or as breadcrumbs by level.
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog;

public static class SentrySinkExtensions
{
    public static LoggerConfiguration Sentry(this LoggerSinkConfiguration writeTo, Action<SentrySerilogOptions> configure)
    {
        var options = new SentrySerilogOptions();
        configure(options);
        return writeTo.Sink(new SentrySink(options), LogEventLevel.Verbose);
    }
}

internal sealed class SentrySink(SentrySerilogOptions options) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        // The SDK is started elsewhere; until it is, SentrySdk drops what is handed to it.
        var message = logEvent.RenderMessage();
        if (logEvent.Level >= options.MinimumEventLevel)
        {
            var report = new SentryEvent(logEvent.Exception)
            {
                Level = LevelOf(logEvent.Level),
                Message = new SentryMessage { Formatted = message, Message = logEvent.MessageTemplate.Text },
                Logger = SourceOf(logEvent),
            };
            SentrySdk.CaptureEvent(report);
        }
        else if (logEvent.Level >= options.MinimumBreadcrumbLevel)
        {
            SentrySdk.AddBreadcrumb(message, SourceOf(logEvent), level: BreadcrumbLevelOf(logEvent.Level));
        }
    }

    private static string? SourceOf(LogEvent logEvent) =>
        logEvent.Properties.TryGetValue(Constants.SourceContextPropertyName, out var source)
            ? (source as ScalarValue)?.Value?.ToString()
            : null;

    private static SentryLevel LevelOf(LogEventLevel level) => level switch
    {
        LogEventLevel.Fatal => SentryLevel.Fatal,
        LogEventLevel.Error => SentryLevel.Error,
        LogEventLevel.Warning => SentryLevel.Warning,
        LogEventLevel.Information => SentryLevel.Info,
        _ => SentryLevel.Debug,
    };

    private static BreadcrumbLevel BreadcrumbLevelOf(LogEventLevel level) => level switch
    {
        LogEventLevel.Fatal => BreadcrumbLevel.Fatal,
        LogEventLevel.Error => BreadcrumbLevel.Error,
        LogEventLevel.Warning => BreadcrumbLevel.Warning,
        LogEventLevel.Information => BreadcrumbLevel.Info,
        _ => BreadcrumbLevel.Debug,
    };
}
