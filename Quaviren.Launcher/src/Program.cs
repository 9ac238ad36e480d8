using System.Diagnostics;
using Quaviren.Updating;

namespace Quaviren.Launcher;

/* <summary>
The small executable that locates the installation of the running component, appends a log line, and launches the Quaviren executable.
</summary> */
internal static class Program
{
    /* <summary>
    Locates the installation, logs the launch, and starts the Quaviren executable.
    </summary> */
    private static void Main()
    {
        UpdateLog log = new("launcher");
        QuavirenInstallation installation = QuavirenInstallation.OfRunningComponent();
        // The launch is logged before starting, so the line is written even if Process.Start
        // throws.
        log.Write($"launching {installation.App}");
        // UseShellExecute = true lets the operating system shell open the path; with false the
        // process would be started directly, and without waiting the launcher exits right after.
        Process.Start(new ProcessStartInfo(installation.App) { UseShellExecute = true });
    }
}
