// Stand-in for the Compze library's logging (not served): written from this tree's calls.
using System.Diagnostics;
using Serilog.Events;

namespace Compze.Internals.Logging;

/// <summary>Hands out loggers that write through Serilog's <c>Log.Logger</c>, with the source type as context.</summary>
public static class CompzeLogger
{
    public static ILogger For<T>() => For(typeof(T));

    public static ILogger For(Type type) => new SerilogLogger(type);
}

internal sealed class SerilogLogger(Type source) : ILogger
{
    // Loggers are often created in static fields before the program configures Serilog, so the context
    // logger is derived from whatever Log.Logger is at the time of writing.
    private ContextCache? _cache;

    public void Trace(string message, string callerMember = "") => Write(LogEventLevel.Verbose, null, message, callerMember);
    public void Debug(string message, string callerMember = "") => Write(LogEventLevel.Debug, null, message, callerMember);
    public void Info(string message, string callerMember = "") => Write(LogEventLevel.Information, null, message, callerMember);
    public void Warning(string message, string callerMember = "") => Write(LogEventLevel.Warning, null, message, callerMember);
    public void Error(Exception? exception, string message, string callerMember = "") => Write(LogEventLevel.Error, exception, message, callerMember);
    public void Critical(string message, string callerMember = "") => Write(LogEventLevel.Fatal, null, message, callerMember);

    public ILevelLogger Debug() => new LevelLogger(this, LogEventLevel.Debug);
    public ILevelLogger Info() => new LevelLogger(this, LogEventLevel.Information);

    public IActivityScope StartActivity(string name) => new ActivityScope(this, name);

    internal void Write(LogEventLevel level, Exception? exception, string message, string callerMember)
    {
        var logger = ContextLogger();
        if (!logger.IsEnabled(level)) return;
        if (callerMember.Length > 0) logger = logger.ForContext("Member", callerMember);
        if (ActivityScope.Current is { } activity) logger = logger.ForContext("Activity", activity.Name);
        // The message is passed as a property value, not as the template, so braces in it stay text.
        logger.Write(level, exception, "{Message:l}", message);
    }

    private Serilog.ILogger ContextLogger()
    {
        var root = Serilog.Log.Logger;
        var cache = _cache;
        if (cache is not null && ReferenceEquals(cache.Root, root)) return cache.Context;
        cache = new ContextCache(root, root.ForContext(source));
        _cache = cache;
        return cache.Context;
    }

    private sealed record ContextCache(Serilog.ILogger Root, Serilog.ILogger Context);
}

internal sealed class LevelLogger(SerilogLogger logger, LogEventLevel level) : ILevelLogger
{
    public IDisposable ExecutionTime(string description) => new Timing(logger, level, description);

    public void MethodExecutionTime(Action action, string callerMember = "")
    {
        var clock = Stopwatch.StartNew();
        try
        {
            action();
        }
        finally
        {
            logger.Write(level, null, $"{callerMember} took {clock.Elapsed.TotalMilliseconds:F1}ms", callerMember);
        }
    }

    private sealed class Timing(SerilogLogger logger, LogEventLevel level, string description) : IDisposable
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            logger.Write(level, null, $"{description} took {_clock.Elapsed.TotalMilliseconds:F1}ms", "");
        }
    }
}

internal sealed class ActivityScope : IActivityScope
{
    private static readonly AsyncLocal<ActivityScope?> CurrentActivity = new();

    private readonly SerilogLogger _logger;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _disposed;

    public ActivityScope(SerilogLogger logger, string name)
    {
        _logger = logger;
        Name = name;
        _logger.Write(LogEventLevel.Debug, null, $"{Name} started", "");
    }

    public static ActivityScope? Current => CurrentActivity.Value;

    public string Name { get; }

    public IDisposable MakeCurrent()
    {
        var previous = CurrentActivity.Value;
        CurrentActivity.Value = this;
        return new Restore(previous);
    }

    public void LogElapsed(string milestone) =>
        _logger.Write(LogEventLevel.Information, null, $"{Name}: {milestone} after {_clock.Elapsed.TotalMilliseconds:F1}ms", "");

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _logger.Write(LogEventLevel.Information, null, $"{Name} finished after {_clock.Elapsed.TotalMilliseconds:F1}ms", "");
    }

    private sealed class Restore(ActivityScope? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            CurrentActivity.Value = previous;
        }
    }
}
