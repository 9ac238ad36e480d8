using Compze.Internals.Logging;

namespace Quaviren.Dev;

/// <summary>
/// What the harness reports of the scene it sets up: each line goes to the worker's log and to <c>harness.log</c>
/// beside the executable, started afresh by each harness session, where a capture taken at the same moment can be read
/// against it.
/// </summary>
internal static class HarnessLog
{
    private static readonly ILogger Logger = CompzeLogger.For(typeof(HarnessLog));
    private static readonly Lock Gate = new();
    private static string? _sessionFile;

    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "harness.log");

    public static void Log(string line)
    {
        Logger.Info(line);
        using (Gate.EnterScope())
        {
            // The first line of the session replaces what an earlier session left.
            if (_sessionFile is null)
            {
                _sessionFile = FilePath;
                File.WriteAllText(_sessionFile, "");
            }
            File.AppendAllText(_sessionFile, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
    }
}
