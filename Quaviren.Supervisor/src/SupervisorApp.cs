using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using Quaviren.Foundation;
using Quaviren.Licensing;
using Quaviren.Supervisor.Licensing;
using Quaviren.Supervisor.Supervision;
using Quaviren.Supervisor.Supervision.DisplayReconfiguration;
using Quaviren.Supervisor.Tray;
using Quaviren.Supervisor.Ui;
using FluentAvalonia.Styling;

namespace Quaviren.Supervisor;

internal sealed class SupervisorApp : Application
{
    private readonly Supervision.Supervisor _supervisor;

    private IClassicDesktopStyleApplicationLifetime _desktop;
    private TrayPresence _tray;
    private DisplayReconfigurationPolicy _displayReconfiguration;
    private LicensingGate _licensingGate;

    public SupervisorApp(Supervision.Supervisor supervisor)
    {
        _supervisor = supervisor;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();

        // Fluent only--FluentAvaloniaTheme itself supplies the baseline control styling it builds on.
        Styles.Add(new FluentAvaloniaTheme());

        _desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime;
        // OnExplicitShutdown rather than the default OnLastWindowClose: the supervisor has no main
        // window, so closing a dialog must never be what ends the application. Every exit goes
        // through _desktop.Shutdown instead.
        _desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Runs on every exit path, including when the licence gate shuts down before the tray or
        // display policy exist, hence the null checks.
        _desktop.Exit += (_, _) =>
        {
            _tray?.Dispose();
            _licensingGate?.Dispose();
            _displayReconfiguration?.Dispose();
        };

        GateThenRun();
    }

    /// <summary>
    /// Asks <see cref="LicensingGate"/> whether one is needed. When one is, it is the whole of the
    /// application's prompting--no tray or window ever exists--so its activation is handed back to
    /// <see cref="GateThenRun"/> to check again from scratch, exactly as a cold start would. When one
    /// is not, <see cref="RunEntitled"/> hands over the Entitlement the same check established.
    /// </summary>
    private void GateThenRun()
    {
        // Any outcome other than these two cases leaves nothing running and nothing shutting down.
        switch (LicensingGate.DecideStartupLicensing(
            onActivated: OnLicenseActivated,
            onDeclined: () => _desktop.Shutdown()))
        {
            case StartupLicensing.Blocked blocked:
                _licensingGate = blocked.Gate;
                break;
            case StartupLicensing.MayRun mayRun:
                RunEntitled(mayRun.Entitlement);
                break;
        }
    }

    private void OnLicenseActivated()
    {
        // The activated gate is dropped before re-checking so a fresh Blocked result can replace
        // it without two gates alive at once.
        _licensingGate?.Dispose();
        _licensingGate = null;

        GateThenRun();
    }

    /// <summary>
    /// The whole remainder of startup, from creating the tray and the window policy up to starting
    /// <see cref="Supervision.Supervisor.SuperviseUntilDone"/> on its own thread--reached only
    /// once <paramref name="entitlement"/> has permitted running at all.
    /// </summary>
    private void RunEntitled(Entitlement entitlement)
    {
        _tray = new TrayPresence(_supervisor, entitlement);
        _displayReconfiguration = new DisplayReconfigurationPolicy(_supervisor);
        // Subscribed before supervision starts so the first worker launch is not missed.
        _supervisor.WorkerLaunched += _displayReconfiguration.NoteWorkerLaunched;

        ShowReportingNoticeOnFirstRun();

        // The supervision loop blocks until supervision is done, so it cannot run on the UI thread,
        // which must stay free to service the tray and other callbacks.
        SuperviseOnOwnThread(_desktop);
    }

    private void SuperviseOnOwnThread(IClassicDesktopStyleApplicationLifetime desktop)
    {
        void Run()
        {
            int exitCode = _supervisor.SuperviseUntilDone();

            // Shutdown must run on the UI thread, and the supervision thread's exit code becomes
            // the application's.
            Dispatcher.UIThread.Post(() => desktop.Shutdown(exitCode));
        }

        // A foreground thread, so the process cannot end while supervision is still running.
        new Thread(Run) { Name = "Quaviren.Supervision" }.Start();
    }

    /// <summary>
    /// Tells a tester what is and is not collected, once, as the application starts. Marked as shown
    /// before the notice is posted to the UI thread.
    /// </summary>
    internal static void ShowReportingNoticeOnFirstRun()
    {
        if (ErrorReportingConsent.Current.DisclosureHasBeenShown)
            return;

        // Marked before posting so the notice cannot be queued twice, even if showing it later
        // fails.
        ErrorReportingConsent.Current.MarkDisclosureShown();
        Dispatcher.UIThread.Post(ReportingNotice.Show);
    }
}
