using Quaviren.Telemetry;
using Quaviren.Telemetry.ErrorReporting;
using Serilog;

namespace Quaviren.Diagnostics;

/// <summary>
/// The session log: each Quaviren process writes its log lines to a plain-text file of its own in the log
/// directory of the build it runs from (<see cref="LogDirectoryFor"/>). The supervisor starts a session
/// (<see cref="ConfigureStartingNewSession"/>), and the workers it launches join it (<see cref="Configure"/>).
/// Errors logged anywhere also go to the error-report channel (<see cref="ErrorReporting.RouteLoggedErrors"/>),
/// which ships them only while reporting is switched on.
/// </summary>
public static class Logging
{
    private const string SupervisorRole = "supervisor";
    private const string WorkerRole = "worker";
    private const string LogsFolderName = "logs";

    /// <summary>How many of each role's session logs are kept; older ones are deleted as a new session starts.</summary>
    private const int SessionsKept = 10;

    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:l}{NewLine}{Exception}";

    private static SessionLogFile? _sessionLog;

    /// <summary>This process's log file. Throws until <see cref="ConfigureStartingNewSession"/> or
    /// <see cref="Configure"/> has run.</summary>
    public static ISessionLog SessionLog =>
        _sessionLog ?? throw new InvalidOperationException("Logging is not configured yet: the process configures it first thing at startup.");

    /// <summary>
    /// The supervisor's start: a fresh log file for this run, after deleting all but the most recent session
    /// logs of earlier runs.
    /// </summary>
    public static void ConfigureStartingNewSession() =>
        ConfigureStartingNewSession(LogDirectoryFor(Environment.ProcessPath!));

    internal static void ConfigureStartingNewSession(string logDirectory)
    {
        Directory.CreateDirectory(logDirectory);
        PruneOldSessionLogs(logDirectory, SupervisorRole);
        PruneOldSessionLogs(logDirectory, WorkerRole);
        WriteTo(logDirectory, SupervisorRole, echoToConsole: false);
    }

    /// <summary>
    /// The worker's start: a log file of its own beside the supervisor's session log, and, when
    /// <paramref name="echoToConsole"/>, every line on standard output too (for a worker run by hand).
    /// </summary>
    public static void Configure(bool echoToConsole) =>
        Configure(LogDirectoryFor(Environment.ProcessPath!), echoToConsole);

    internal static void Configure(string logDirectory, bool echoToConsole)
    {
        Directory.CreateDirectory(logDirectory);
        WriteTo(logDirectory, WorkerRole, echoToConsole);
    }

    /// <summary>
    /// Writes out everything logged so far and closes the log; called once, as the process ends. Lines logged
    /// afterwards are dropped.
    /// </summary>
    public static void Flush() => Log.CloseAndFlush();

    /// <summary>
    /// Where the build at <paramref name="executablePath"/> keeps its logs. An installed build (an executable
    /// under <c>app\{version}</c> or reached through <c>current</c>, see the installation layout) logs beside
    /// the update log in <c>%LOCALAPPDATA%\Quaviren\logs</c>; any other build logs into a <c>logs</c> folder
    /// beside its executable, so a development build never mixes its logs with the installed product's. The
    /// supervisor and the worker beside it get the same directory.
    /// </summary>
    public static string LogDirectoryFor(string executablePath)
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(executablePath))!);
        return IsInsideAnInstallation(directory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quaviren", LogsFolderName)
            : Path.Combine(directory.FullName, LogsFolderName);
    }

    /// <summary>
    /// True for <c>…\current</c>, <c>…\app\{version}</c> and one folder below either (such as
    /// <c>…\app\{version}\Supervisor</c>). Deeper folders are not looked at, so a development checkout that
    /// merely has an <c>app</c> folder somewhere above it does not count.
    /// </summary>
    private static bool IsInsideAnInstallation(DirectoryInfo executableDirectory) =>
        new[] { executableDirectory, executableDirectory.Parent }.Any(candidate =>
            candidate is not null &&
            (candidate.Name.Equals("current", StringComparison.OrdinalIgnoreCase) ||
             candidate.Parent?.Name.Equals("app", StringComparison.OrdinalIgnoreCase) == true));

    private static void WriteTo(string logDirectory, string role, bool echoToConsole)
    {
        var file = Path.Combine(logDirectory, $"{role}-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
        var configuration = new LoggerConfiguration()
            .MinimumLevel.Debug()
            // Shared, so another process (a report attaching the file, the user's editor) can read it while
            // this one still writes; every event is written through to the file as it is logged.
            .WriteTo.File(file, outputTemplate: OutputTemplate, shared: true);
        if (echoToConsole)
        {
            configuration.WriteTo.Console(outputTemplate: OutputTemplate);
        }
        ErrorReporting.RouteLoggedErrors(configuration);

        // A process configures logging once; a second call (a test) closes the first log before replacing it.
        Log.CloseAndFlush();
        Log.Logger = configuration.CreateLogger();
        _sessionLog = new SessionLogFile(file);
    }

    /// <summary>Keeps the <see cref="SessionsKept"/> newest logs of the role. A log another process still
    /// holds open (an older supervisor handing over) is left for a later session to delete.</summary>
    private static void PruneOldSessionLogs(string logDirectory, string role)
    {
        var superseded = new DirectoryInfo(logDirectory).GetFiles($"{role}-*.log")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Skip(SessionsKept - 1);
        foreach (var file in superseded)
        {
            try
            {
                file.Delete();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>The file this process logs to.</summary>
    private sealed class SessionLogFile(string file) : ISessionLog
    {
        public string CurrentFile { get; } = file;

        /// <summary>
        /// Nothing is held back: the file sink writes every event through to the file as it is logged, so the
        /// file already holds every line logged before this call.
        /// </summary>
        public void Flush()
        {
        }
    }
}
