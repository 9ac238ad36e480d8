/*
 * Starts the Avalonia desktop app only when this process holds UI access, wraps it in installed
 * consent and remote desktop services, then flushes logs and returns the exit code.
 */
using System;

using Avalonia;

using Quaviren;
using Quaviren.Diagnostics;
using Quaviren.Foundation;
using Quaviren.WindowsSubstrate;
using Quaviren.WindowsSubstrate.Abstractions.RemoteDesktop;
using Quaviren.WindowsSubstrate.RemoteDesktop;

namespace Quaviren.Worker;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Checked before anything is installed, so a refused process returns RefuseToRun's result.
        if (!Foundation.UiAccess.IsGrantedToThisProcess) return Foundation.UiAccess.RefuseToRun();

        // Nested usings dispose these in reverse order once the UI loop returns.
        using (Foundation.ErrorReportingConsent.InstallForProcess(new Foundation.ErrorReportingConsent()))
        using (Foundation.UsageInformationConsent.InstallForProcess(new Foundation.UsageInformationConsent()))
        using (IRemoteDesktopSession.InstallForProcess(new Win32RemoteDesktopSession()))
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

            // Normal exit: flush queued log events before the runtime tears
            // down.
            Logging.Flush();

            // Read after the app's lifetime ends, so a code set while it ran is returned.
            return Environment.ExitCode;
        }
    }

    /// <summary>
    /// Configures the Avalonia application instance with platform detection.
    /// </summary>
    private static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect();
}
