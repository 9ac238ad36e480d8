// Stand-in for the Compze library's logging (not served): written from this tree's calls.
using System.Runtime.CompilerServices;

namespace Compze.Internals.Logging;

/// <summary>
/// Writes log events for one source type. Every event goes through Serilog's <c>Log.Logger</c>, so the
/// program's logging setup decides the sinks. <c>callerMember</c> becomes the event's <c>Member</c> property.
/// </summary>
public interface ILogger
{
    void Trace(string message, [CallerMemberName] string callerMember = "");
    void Debug(string message, [CallerMemberName] string callerMember = "");
    void Info(string message, [CallerMemberName] string callerMember = "");
    void Warning(string message, [CallerMemberName] string callerMember = "");
    void Error(Exception? exception, string message, [CallerMemberName] string callerMember = "");
    void Critical(string message, [CallerMemberName] string callerMember = "");

    /// <summary>This logger at Debug level, for timing measurements.</summary>
    ILevelLogger Debug();

    /// <summary>This logger at Information level, for timing measurements.</summary>
    ILevelLogger Info();

    /// <summary>
    /// Starts a named, timed activity: logs its start, each <see cref="IActivityScope.LogElapsed"/>
    /// milestone and its end on dispose, with the time elapsed since it started.
    /// </summary>
    IActivityScope StartActivity(string name);
}

/// <summary>A logger fixed at one level, that logs how long things take.</summary>
public interface ILevelLogger
{
    /// <summary>Starts timing; disposing the result logs <paramref name="description"/> with the time elapsed.</summary>
    IDisposable ExecutionTime(string description);

    /// <summary>Runs <paramref name="action"/> and logs the calling method's name with the time it took.</summary>
    void MethodExecutionTime(Action action, [CallerMemberName] string callerMember = "");
}

/// <summary>A named activity with a running clock.</summary>
public interface IActivityScope : IDisposable
{
    /// <summary>
    /// Makes this the current activity until the result is disposed: events logged meanwhile, on this
    /// thread or flow, carry the activity's name as their <c>Activity</c> property.
    /// </summary>
    IDisposable MakeCurrent();

    /// <summary>Logs <paramref name="milestone"/> with the time elapsed since the activity started.</summary>
    void LogElapsed(string milestone);
}
