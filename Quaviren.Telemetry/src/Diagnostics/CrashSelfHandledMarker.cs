namespace Quaviren.Diagnostics;

/// <summary>
/// Tells the supervisor that the worker which just died reported its own crash: the worker's
/// <see cref="CrashReporter"/> leaves this marker once its report is handed to the error-report channel, and the
/// supervisor, seeing it, neither reports the crash again nor asks the user to. The marker is a file in the log
/// directory that the supervisor and the worker beside it share (<see cref="Logging.LogDirectoryFor"/>).
/// </summary>
public static class CrashSelfHandledMarker
{
    private const string MarkerFileName = "worker-reported-its-own-crash";

    /// <summary>True when a crash report was sent by the process that crashed since the marker was last cleared.</summary>
    public static bool WorkerHandledItsOwnCrash => File.Exists(MarkerFile);

    /// <summary>Clears the marker, so it speaks only of the worker about to be launched.</summary>
    public static void ClearBeforeWorkerRun()
    {
        if (File.Exists(MarkerFile))
        {
            File.Delete(MarkerFile);
        }
    }

    /// <summary>Left by a crashing process whose crash report has been handed to the error-report channel.</summary>
    internal static void RecordThisProcessReportedItsCrash()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MarkerFile)!);
        File.WriteAllText(MarkerFile, $"{DateTime.UtcNow:O} pid {Environment.ProcessId}");
    }

    private static string MarkerFile => Path.Combine(Logging.LogDirectoryFor(Environment.ProcessPath!), MarkerFileName);
}
