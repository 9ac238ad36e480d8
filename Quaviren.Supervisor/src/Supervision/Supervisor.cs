using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Threading;
using Compze.Abstractions;
using Compze.Internals.Logging;
using Compze.Threading;
using Quaviren.Diagnostics;
using Quaviren.Events;
using Quaviren.Foundation;
using Quaviren.Foundation.COM;
using Quaviren.Foundation.Infrastructure;
using Quaviren.Foundation.SystemEX.ThreadingEX.TasksEX;
using Quaviren.Supervisor.Dev;
using Quaviren.Supervisor.Updating;
using Quaviren.Telemetry;
using Quaviren.Telemetry.ErrorReporting;
using Quaviren.Updating;
using Quaviren.WindowsSubstrate.Abstractions.Displays;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.NotificationArea;
using Quaviren.WindowsSubstrate.Abstractions.ShellState;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.Supervisor.Supervision;

/// <summary>
/// The tray Supervisor. Keeps one <see cref="WorkerProcess"/> running. If the worker
/// crashes it restarts it once; if the new worker crashes again soon after, it enters
/// <b>failed mode</b> — it restores the user's original Windows wallpaper and stops supervising,
/// but the Supervisor stays up so the user is never locked into a restart loop, and can later
/// update (install the staged build and relaunch), start a fresh worker, or exit.
/// A "show reset notice on next launch" flag survives a worker restart, so a launch after an
/// external drift still announces the reset.
/// </summary>
internal sealed class Supervisor : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<Supervisor>();
    private readonly IReadOnlyList<string> _workerArguments;
    private readonly IApartmentThread _virtualDesktopApartment;
    private readonly IVirtualDesktops _desktops;
    private readonly ExternalDesktopChangeWatcher _externalDesktopChanges;

    /// <summary>
    /// Guards the current worker and every flag that asynchronous events (another Supervisor
    /// superseding us, an external Windows drift, a user menu command) set from other threads
    /// than the supervision loop. The loop reads the flags via an atomic test-and-clear, so an
    /// event is never observed as half-handled and never lost between iterations.
    /// </summary>
    private readonly IMonitor _monitor = IMonitor.New();

    /// <summary>
    /// Set by the tray commands (Exit, install update, restart with no worker) and waited on only
    /// in failed mode. It is manual-reset, so a Set that arrives while nobody waits stays signalled
    /// until the park loop resets it.
    /// </summary>
    private readonly ManualResetEventSlim _failedModeWakeup = new(initialState: false);
    private WorkerProcess? _worker;
    private bool _supersededByNewerSupervisor;
    private bool _userChoseExit;
    private bool _applyStagedUpdate;
    private bool _retryWorker;
    private bool _showResetNoticeOnNextLaunch;

    /// <summary>Sends requests to the worker. Held by the Supervisor for its whole life, so it
    /// outlives any one worker.</summary>
    public WorkerRequestSender WorkerRequests { get; }

    /// <summary>Held by the Supervisor for its whole life, like <see cref="WorkerRequests"/>.</summary>
    public HotkeyInterceptionSuspension HotkeyInterceptionSuspension { get; }

    /// <summary>
    /// Fired right after a new worker process has been launched, on the supervision loop's thread;
    /// a handler that mutates UI must marshal to the UI thread itself.
    /// </summary>
    public event Action? WorkerLaunched;

    /// <summary>
    /// Fired when the crash-retry policy gives up on the worker and enters failed mode: the user's
    /// original Windows wallpaper has been restored and supervision has stopped, but the Supervisor
    /// stays up so the user can update (install the staged build and relaunch), start a fresh
    /// worker, or exit.
    /// </summary>
    public event Action? FailedModeEntered;

    internal Supervisor(IReadOnlyList<string> workerArguments,
                        IApartmentThread virtualDesktopApartment,
                        IVirtualDesktops desktops,
                        IMachineBackgroundSystem machineBackground,
                        IDisplays displays,
                        IForegroundFullScreenExperience foregroundFullScreenExperience,
                        INotifyIconSettings notifyIconSettings,
                        WorkerRequestSender workerRequests,
                        HotkeyInterceptionSuspension hotkeyInterceptionSuspension,
                        EventBus eventBus)
    {
        _workerArguments = workerArguments;
        _virtualDesktopApartment = virtualDesktopApartment;
        _desktops = desktops;
        MachineBackground = machineBackground;
        Displays = displays;
        ForegroundFullScreenExperience = foregroundFullScreenExperience;
        NotifyIconSettings = notifyIconSettings;
        WorkerRequests = workerRequests;
        HotkeyInterceptionSuspension = hotkeyInterceptionSuspension;
        _externalDesktopChanges = new ExternalDesktopChangeWatcher(_desktops, this, eventBus);
    }

    public IVirtualDesktops Desktops => _desktops;
    public IMachineBackgroundSystem MachineBackground { get; }
    public IDisplays Displays { get; }
    public IForegroundFullScreenExperience ForegroundFullScreenExperience { get; }
    public INotifyIconSettings NotifyIconSettings { get; }

    /// <summary>The supervisor's own executable, beside which each worker is launched
    /// (<see cref="DeploymentLayout.WorkerBeside"/>).</summary>
    internal string? ExecutablePath { get; init; } = Environment.ProcessPath;

    /// <summary>What this Windows build can do about desktops: whether the names imposed count when looking for
    /// external changes, and whether per-desktop wallpapers are handed back. Past the Windows-build gate in
    /// <see cref="Run"/>, this is a supported build's.</summary>
    internal VirtualDesktopCapabilities Capabilities { get; init; } = VirtualDesktopCapabilities.ForThisMachine();

    public static int Run(string[] arguments)
    {
        Diagnostics.Logging.ConfigureStartingNewSession();
        try
        {
            using var telemetryChannels = TelemetryChannels.Begin(TelemetryConfigurationForThisSupervisor(), Diagnostics.Logging.SessionLog);
            CrashReporter.Install();
            Log.Info($"Supervisor starting (pid {Environment.ProcessId}, uiAccess: {UiAccess.IsGrantedToThisProcess}).");

            // Developer settings run before the Windows-version and expiry checks, so they open
            // even on a build that would refuse to supervise.
            if (arguments.Contains("--settings"))
            {
                return DevSettings.Run();
            }

            // Checked before bootstrapping, so an unsupported Windows build never has its desktops
            // touched or a worker launched.
            if (!VirtualDesktopCapabilities.ForThisMachine().IsSupported)
            {
                return RefuseUnsupportedWindowsBuild();
            }

            // Before bootstrapping anything else: an expired build must not even begin
            // working as a supervisor.
            if (BuildExpiry.OfRunningBuild().IsTooOldToRunAsOf(DateTime.UtcNow))
            {
                return EnforceBuildExpiry();
            }

            using var bootstrapped = SupervisorBootstrapper.Bootstrap(arguments);
            Supervisor supervisor = bootstrapped.Supervisor;
            // StartWithClassicDesktopLifetime blocks until the Avalonia app shuts down, so the
            // bootstrapped supervisor and telemetry stay alive for the whole supervised session.
            AppBuilder.Configure(() => new SupervisorApp(supervisor))
                      .UsePlatformDetect()
                      .StartWithClassicDesktopLifetime(arguments);
            // The exit code is whatever the app set on Environment.ExitCode during its lifetime.
            return Environment.ExitCode;
        }
        finally
        {
            // Flushed in finally, so log lines written just before an exception still reach the
            // session log.
            Diagnostics.Logging.Flush();
        }
    }

    /// <summary>Telemetry consent, the install kind and the build version, taken once at
    /// supervisor startup.</summary>
    private static TelemetryConfiguration TelemetryConfigurationForThisSupervisor() => new()
    {
        AutomaticReportingEnabled = ErrorReportingConsent.Current.AutomaticReportingEnabled,
        UsageInformationEnabled = UsageInformationConsent.Current.IsEnabled,
        IsInstalledBuild = AutoUpdater.ThisIsAnInstalledBuild,
        BuildVersion = QuavirenVersion.OfExecutable(Environment.ProcessPath!).Text,
        DiagnosticsDirectory = Diagnostics.Logging.LogDirectoryFor(Environment.ProcessPath!),
    };

    /// <summary>The user chose Exit from the tray menu: ask the worker to exit; the supervision
    /// loop then restores the original Windows wallpaper and ends without relaunching it.</summary>
    public void QuitForGood()
    {
        Log.Info("The user chose Exit from the tray; asking the worker to shut down.");
        // The flag is set before the worker is asked to exit. When the worker's exit wakes the
        // loop, the loop's test-and-clear already sees it and does not treat the exit as a restart
        // or crash.
        _monitor.Locked(() => _userChoseExit = true);
        AskWorkerToExit(WorkerRequest.QuitForGood);
        // Wake a failed-mode park so Exit is honored even if this runs there — not just while a
        // worker is alive to be asked above.
        _failedModeWakeup.Set();
    }

    /// <summary>"Install the staged update": the worker exits; the supervision loop then applies
    /// the staged build (<see cref="ApplyUpdateAndRelaunch"/>) instead of supervising again.</summary>
    public void ApplyStagedUpdate()
    {
        Log.Info("The user chose to install the staged update; asking the worker to exit so the supervisor can apply it.");
        // Same ordering as in QuitForGood: the flag must be visible before the worker exits, or
        // the loop would supervise a fresh worker instead of applying the update.
        _monitor.Locked(() => _applyStagedUpdate = true);
        AskWorkerToExit(WorkerRequest.QuitForGood);
        _failedModeWakeup.Set();
    }

    /// <summary>"Restart worker": asks the worker to exit; the supervision loop sees the restart
    /// outcome and relaunches it (not counted against the crash retry budget).</summary>
    public void RequestWorkerRestart()
    {
        // A null worker means the loop is not running one. Between runs that is normally failed
        // mode, and there only the wakeup event can make progress.
        if (_monitor.Locked(() => _worker) != null)
        {
            AskWorkerToExit(WorkerRequest.Restart);
        }
        else
        {
            // No worker to ask to exit: failed mode, where the worker has already crashed.
            // Answer with a fresh worker instead.
            _monitor.Locked(() => _retryWorker = true);
            _failedModeWakeup.Set();
        }
    }

    /// <summary>Called when Windows's desktop configuration was changed from outside
    /// (<see cref="ExternalDesktopChangeWatcher"/> detected a drift). The reset notice is remembered
    /// so the post-restart launch announces the reset.</summary>
    public void RequestWorkerRestartForExternalDrift()
    {
        // Set before the restart request, so the loop's next flag read after this worker ends
        // picks it up and passes it to the next launch.
        _monitor.Locked(() => _showResetNoticeOnNextLaunch = true);
        RequestWorkerRestart();
    }

    /// <summary>
    /// Ask the current worker to exit and, if it ignores that too (stuck tearing
    /// windows down), force it.
    /// </summary>
    private void AskWorkerToExit(WorkerRequest request)
    {
        // The instance is captured before the request is sent. The deadline thread then compares
        // against this exact process and never kills a replacement launched after it exits.
        WorkerProcess? worker = _monitor.Locked(() => _worker);
        WorkerRequests.Send(request);
        if (worker != null)
        {
            ForceKillIfStillCurrentAfter(worker);
        }
    }

    /// <summary>How long a worker gets to honor an exit request before it is forced.</summary>
    private static readonly TimeSpan CleanExitDeadline = TimeSpan.FromSeconds(5);

    /// <summary>
    /// After an exit request, wait <see cref="CleanExitDeadline"/> and hard-kill the
    /// worker if it's still the current process.
    /// </summary>
    private void ForceKillIfStillCurrentAfter(WorkerProcess worker) =>
        new Thread(() =>
        {
            Thread.Sleep(CleanExitDeadline);
            // The loop clears _worker once a worker ends, and a relaunch replaces it. Either way
            // the process asked to exit is gone, so nothing is killed. A fresh worker started
            // within the 5s deadline is therefore spared.
            if (_monitor.Locked(() => !ReferenceEquals(_worker, worker)))
            {
                return;
            }

            Log.Warning($"The worker did not honor the exit request within {CleanExitDeadline.TotalSeconds:F0}s; forcing it.");
            // This runs on a background thread, so a process that never exits does not keep the
            // supervisor alive.
            worker.ForceKill();
        })
        { IsBackground = true, Name = "Quaviren.CleanExitDeadline" }.Start();

    /// <summary>
    /// Quaviren needs Windows 10 22H2+/Windows 11 22H2+ (see
    /// <see cref="VirtualDesktopCapabilities"/>). Say so rather than start on a build that
    /// lacks the virtual-desktop support it relies on.
    /// </summary>
    private static int RefuseUnsupportedWindowsBuild()
    {
        Log.Warning($"Unsupported Windows build {Environment.OSVersion.Version}; Quaviren needs Windows 10 22H2 or Windows 11 22H2+. Not starting.");
        UnsupportedWindowsBuildNotice.Show();
        return 0;
    }

    /// <summary>
    /// The running build has outlived its useful life (<see cref="BuildExpiry"/>), so it
    /// requires an update before it will work at all: tell the user and offer to update now.
    /// If the user declines, or no update could be staged, the expired build does not start.
    /// </summary>
    private static int EnforceBuildExpiry()
    {
        Log.Warning($"This build is past its {BuildExpiry.MaximumSupportedBuildAgeInDays}-day lifetime; requiring an update before it can run.");
        if (!ExpiredBuildNotice.AsksToUpdateNow())
        {
            Log.Info("Expired build: the user cancelled the update; not starting.");
            return 0;
        }

        // This blocks until staging finishes, because the expired build must not go on to start
        // while an update is still being fetched.
        if (!TaskEX.RunSync(AutoUpdater.EnsureLatestStagedIfInstalledAsync))
        {
            Log.Info("Expired build: no update could be staged (not installed, no feed, unreachable, or already the latest); not starting.");
            ExpiredBuildNotice.ShowCouldNotUpdate();
            return 0;
        }

        Log.Info("Expired build: update staged; applying it and relaunching into a fresh build.");
        // The staged update is applied before returning 0, so the relaunched app is the new build
        // rather than this expired one.
        ApplyUpdateAndRelaunch();
        return 0;
    }

    /// <summary>
    /// Run workers until the user quits for good, a newer supervisor takes over, or a staged
    /// update is applied. A crash is retried once; a worker that crashes again without first
    /// running for a healthy while sends the Supervisor into failed mode. Returns the process
    /// exit code.
    /// </summary>
    public int SuperviseUntilDone()
    {
        var crashRetryPolicy = new CrashRetryPolicy();
        bool showResetNotice = false;

        while (true)
        {
            WorkerRun run = RunOneWorker(showResetNotice);
            (bool superseded, bool applyUpdate, bool userChoseExit, showResetNotice) = _monitor.Locked(() =>
            {
                var flags = (_supersededByNewerSupervisor, _applyStagedUpdate, _userChoseExit, _showResetNoticeOnNextLaunch);
                _showResetNoticeOnNextLaunch = false;
                return flags;
            });
            // Superseded is checked first and returns without restoring the wallpaper, which now
            // belongs to the newer supervisor.
            if (superseded)
            {
                return 0;
            }
            if (applyUpdate)
            {
                ApplyUpdateAndRelaunch();
                return 0;
            }

            // An Exit request overrides how the worker actually ended. A worker that was asked to
            // exit but crashed or reported Restart still leads to a final quit.
            WorkerOutcome outcome = userChoseExit ? WorkerOutcome.QuitForGood : run.Outcome;
            switch (outcome)
            {
                case WorkerOutcome.QuitForGood:
                    RestoreWindowsWallpaper();
                    return 0;
                case WorkerOutcome.Restart:
                    continue;
                case WorkerOutcome.Crashed:
                    ReportObservedWorkerCrash(run.RanFor);
                    // For example, a crash after 10s gives a count of 1 and a retry. A second
                    // crash after 20s gives a count of 2 and failed mode. If the second run had
                    // lasted 90s, the count would restart at 0, become 1, and allow another retry.
                    if (crashRetryPolicy.ShouldRetryAfterCrash(run.RanFor))
                    {
                        Log.Warning("Worker exited unexpectedly; restarting it once.");
                        continue;
                    }
                    else
                    {
                        FailedModeResolution resolution = EnterFailedModeAndAwaitResolution();
                        switch (resolution)
                        {
                            case FailedModeResolution.Exit:
                                return 0;
                            case FailedModeResolution.ApplyUpdate:
                                ApplyUpdateAndRelaunch();
                                return 0;
                            case FailedModeResolution.RetryWorker:
                                // The user asked for a fresh worker, so earlier crashes no longer
                                // count toward the two-crash limit.
                                crashRetryPolicy.Reset();
                                continue;
                            default:
                                throw new InvalidOperationException($"Unhandled failed-mode resolution: {resolution}.");
                        }
                    }
                default:
                    throw new InvalidOperationException($"Unhandled worker outcome: {run.Outcome}.");
            }
        }
    }

    /// <summary>
    /// Deals with a worker that just died:
    /// <list type="bullet">
    /// <item>If the worker handled its own crash report (<see cref="CrashSelfHandledMarker"/>), only
    /// a warning is logged.</item>
    /// <item>Otherwise, with automatic reporting on, the crash is logged as critical.</item>
    /// <item>Otherwise the user is asked on the UI thread whether to send the crash report.</item>
    /// </list>
    /// </summary>
    private static void ReportObservedWorkerCrash(TimeSpan ranFor)
    {
        string crashDescription = $"The worker process crashed after running for {ranFor.TotalSeconds:F0}s.";

        // The marker is cleared before every launch, so it only ever reflects the worker that just
        // died.
        if (CrashSelfHandledMarker.WorkerHandledItsOwnCrash)
        {
            // The worker already sent its own (better-informed) report — say what
            // happened in a log line, not with a second, user-facing notice.
            Log.Warning($"{crashDescription} The worker handled its own crash report, so the supervisor adds nothing.");
            return;
        }

        if (ErrorReporting.AutomaticReportingEnabled)
        {
            Log.Critical(crashDescription);
            return;
        }

        Log.Warning($"{crashDescription} Automatic reporting is off; asking the user whether to send the crash report.");
        // Posted, not shown inline, because this runs on the supervision loop's thread and the
        // notice is UI.
        Dispatcher.UIThread.Post(() => CrashReportConsentNotice.Show(crashDescription));
    }

    private void RestoreWindowsWallpaper() => ConfiguredWallpaperRestore.ToWindows(_desktops, Capabilities);

    /// <summary>
    /// Runs the installation's applier elevated, waits for it, then starts the installed app.
    /// If the applier is missing, or its start fails (the user declines elevation), the staged update stays pending.
    /// </summary>
    private static void ApplyUpdateAndRelaunch()
    {
        QuavirenInstallation installation = QuavirenInstallation.OfRunningComponent();
        if (!File.Exists(installation.Applier))
        {
            Log.Warning($"Cannot install the staged update now: the applier is missing at {installation.Applier}. It stays pending.");
            return;
        }

        Log.Info("Applying the staged update via the elevated applier (UAC); it installs the new version and flips `current`.");
        // With UseShellExecute, Process.Start can return null, in which case there is nothing to
        // wait on and the app is relaunched immediately.
        Process? applier;
        try
        {
            applier = Process.Start(new ProcessStartInfo(installation.Applier)
            {
                UseShellExecute = true,
                Verb = "runas", // UAC elevation
            });
        }
        catch (Win32Exception exception)
        {
            Log.Warning($"Cannot install the staged update now: the applier could not be started ({exception.Message}). It stays pending.");
            return;
        }
        // The wait keeps the relaunch from starting the app before the applier has finished
        // installing.
        applier?.WaitForExit();

        Log.Info($"Applier exited with code {applier?.ExitCode}; relaunching {installation.App}.");
        Process.Start(new ProcessStartInfo(installation.App) { UseShellExecute = true });
    }

    /// <summary>
    /// One pass: impose the configured desktops on Windows, post the reset notice if asked,
    /// launch a fresh worker, wait for it, and describe how it ended.
    /// </summary>
    private WorkerRun RunOneWorker(bool showResetNotice)
    {
        // This early check skips imposing desktops on Windows when the loop is going to quit
        // anyway.
        if (_monitor.Locked(() => _supersededByNewerSupervisor || _userChoseExit))
        {
            return new WorkerRun(WorkerOutcome.QuitForGood, TimeSpan.Zero);
        }

        // Before any worker process is launched — the worker attaches to whatever desktops
        // Windows actually has, so this has to be settled first.
        ImposedDesktopConfiguration configuration = ConfiguredGridImposition.ToWindows(_desktops, _virtualDesktopApartment, MachineBackground, Capabilities);

        if (showResetNotice)
        {
            // Posted rather than shown inline, so it never blocks the worker launch and the
            // wait below.
            Dispatcher.UIThread.Post(ConfigResetNotice.Show);
        }

        // Cleared before launch so a marker left by an earlier worker cannot suppress the report
        // for this one.
        CrashSelfHandledMarker.ClearBeforeWorkerRun();
        // Launched and published under the same lock that OnSupersededByNewerSupervisor takes.
        // Either the superseded flag is seen here and no worker starts, or the worker is already
        // in _worker and gets killed there.
        WorkerProcess? worker = _monitor.Locked(() =>
        {
            if (_supersededByNewerSupervisor || _userChoseExit)
            {
                return null;
            }

            var launched = WorkerProcess.Launch(ExecutablePath, _workerArguments);
            _worker = launched;
            return launched;
        });
        if (worker == null)
        {
            return new WorkerRun(WorkerOutcome.QuitForGood, TimeSpan.Zero);
        }

        // Drift is tracked only while a worker is alive, starting from the configuration imposed
        // just before it launched.
        _externalDesktopChanges.TrackFrom(configuration);
        WorkerLaunched?.Invoke();

        WorkerOutcome outcome = worker.AwaitOutcome();
        TimeSpan ranFor = worker.RanFor;
        // Tracking stops before the worker is cleared, so a drift detected after this point does
        // not request a restart of a worker that is already gone.
        _externalDesktopChanges.StopTracking();
        // _worker is cleared before Dispose, so the deadline thread and
        // OnSupersededByNewerSupervisor stop seeing this instance before it is disposed.
        _monitor.Locked(() => _worker = null);
        worker.Dispose();
        return new WorkerRun(outcome, ranFor);
    }

    /// <summary>
    /// The worker crashed again right after a restart. Restore the wallpaper, raise
    /// <see cref="FailedModeEntered"/>, and wait for the user to act — exit, install the
    /// staged update, or start a fresh worker — so a broken build never locks the user out.
    /// </summary>
    private FailedModeResolution EnterFailedModeAndAwaitResolution()
    {
        Log.Warning("The worker crashed again right after a restart; entering failed mode. Quaviren stays up with no worker until the user acts.");

        // The wallpaper is restored before the event fires, so handlers see the user's original
        // wallpaper already in place.
        RestoreWindowsWallpaper();
        FailedModeEntered?.Invoke();
        ParkUntilFailedModeResolves();

        return _monitor.Locked(() =>
        {
            // Exit wins over an update if both were requested.
            if (_userChoseExit)
            {
                return FailedModeResolution.Exit;
            }
            if (_applyStagedUpdate)
            {
                return FailedModeResolution.ApplyUpdate;
            }

            // Only the retry request is consumed here. Exit and update are never cleared, because
            // they both end the supervisor.
            _retryWorker = false; // consume the request; back to normal supervision with a fresh budget
            return FailedModeResolution.RetryWorker;
        });
    }

    /// <summary>
    /// Idle until the user's tray commands (Exit / install update) or a worker-restart request
    /// act. The wait is event-driven, not a poll.
    /// </summary>
    private void ParkUntilFailedModeResolves()
    {
        while (true)
        {
            // Checked before waiting, so a command raised after the previous wait's own Reset
            // (i.e. between the two waits) is never lost — it's simply honored here instead.
            if (_monitor.Locked(() => _userChoseExit || _applyStagedUpdate || _retryWorker))
            {
                return;
            }
            _failedModeWakeup.Wait();
            // Reset after waking, so the next round blocks again unless another command has
            // arrived. The flags, not the event, decide when to leave.
            _failedModeWakeup.Reset();
        }
    }

    /// <summary>
    /// Another <see cref="Supervisor"/> took over. Don't fight the new owner: kill our worker
    /// and let this one exit without touching the wallpaper, which now belongs to the new owner.
    /// </summary>
    internal void OnSupersededByNewerSupervisor()
    {
        _monitor.Locked(() =>
        {
            Log.Info("A newer supervisor took over; stopping our worker and exiting.");
            // The flag is set under the same lock as the worker launch, so a worker launched
            // concurrently is either never started or is killed here.
            _supersededByNewerSupervisor = true;
            _worker?.Kill();
        });
    }

    public void Dispose()
    {
        _externalDesktopChanges.Dispose();
        _failedModeWakeup.Dispose();
    }

    private enum FailedModeResolution { Exit, ApplyUpdate, RetryWorker }

    /// <summary>
    /// The consecutive-crash restart policy (see <see cref="SuperviseUntilDone"/>).
    /// </summary>
    internal sealed class CrashRetryPolicy
    {
        private static readonly TimeSpan HealthyRun = TimeSpan.FromSeconds(60);
        private int _consecutiveCrashes;

        /// <summary>True if a just-exited worker should be relaunched once,
        /// false if it has crashed twice in a row without first running a full
        /// <see cref="HealthyRun"/> (enter failed mode rather than restart a third time).</summary>
        public bool ShouldRetryAfterCrash(TimeSpan ranFor)
        {
            // A run of at least 60s counts as healthy and clears the earlier crash history before
            // this crash is counted.
            if (ranFor >= HealthyRun)
            {
                _consecutiveCrashes = 0;
            }

            _consecutiveCrashes++;
            // Only the first crash in a row is retried, and a second consecutive crash returns
            // false.
            return _consecutiveCrashes < 2;
        }

        /// <summary>Back to a fresh retry budget when the user asks for a fresh worker from failed mode.</summary>
        public void Reset() => _consecutiveCrashes = 0;
    }
}
