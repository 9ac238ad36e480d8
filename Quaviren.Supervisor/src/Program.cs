/*
 * Installs error-reporting and usage-information consent, then runs the supervisor with the
 * arguments and returns its exit code.
 */
using Avalonia;
using Quaviren.Foundation;
using Quaviren.Supervisor.Supervision;

namespace Quaviren.Supervisor;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // These using declarations keep both consents installed until Main returns, which is after
        // the supervisor run ends.
        using var reportingConsent =
            ErrorReportingConsent.InstallForProcess(new ErrorReportingConsent());
        using var usageConsent =
            UsageInformationConsent.InstallForProcess(new UsageInformationConsent());

        return Supervision.Supervisor.Run(args);
    }
}
