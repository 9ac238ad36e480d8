using Quaviren.Telemetry.ErrorReporting;
using Sentry;
using Serilog;

namespace Quaviren.Diagnostics;

/// <summary>
/// Reports a crash of this process: an exception that nothing caught is logged as fatal, which puts it in the
/// session log and, through the logged-error route (<see cref="ErrorReporting.RouteLoggedErrors"/>), hands it to
/// the error-report channel as a crash event carrying the session log. While automatic reporting is on, that
/// event is sent before the process goes (<see cref="ErrorReporting.ReportPendingCrashNow"/>) and the crash is
/// marked as reported (<see cref="CrashSelfHandledMarker"/>), so a supervisor watching this process does not
/// report it a second time; while it is off, the channel drops the event and the watching supervisor asks the
/// user instead.
/// </summary>
public static class CrashReporter
{
    private static int _installed;

    /// <summary>Watches this process for exceptions nothing caught. Installing twice watches once.</summary>
    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, crash) =>
            ReportCrash(crash.ExceptionObject as Exception ?? new Exception($"A non-exception object was thrown: {crash.ExceptionObject}"));
        // A task whose exception nobody observed does not end the process; it is an error, not a crash.
        TaskScheduler.UnobservedTaskException += (_, unobserved) =>
            Log.ForContext(typeof(CrashReporter)).Error(unobserved.Exception, "A background task failed and nothing observed its exception");
    }

    /// <summary>What happens to the crash that is about to end this process.</summary>
    internal static void ReportCrash(Exception crash)
    {
        Log.ForContext(typeof(CrashReporter)).Fatal(crash, "Quaviren crashed: an exception nothing caught is ending process {ProcessId}", Environment.ProcessId);

        // The channel is enabled only once telemetry has begun with one of the consents on; automatic
        // reporting decides whether the crash event just logged is sent or dropped.
        if (SentrySdk.IsEnabled && ErrorReporting.AutomaticReportingEnabled)
        {
            ErrorReporting.ReportPendingCrashNow();
            CrashSelfHandledMarker.RecordThisProcessReportedItsCrash();
        }

        Logging.Flush();
    }
}
