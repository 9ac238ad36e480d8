/*
 * Runs the supervisor process. It refuses to start on an unsupported Windows or an expired build,
 * takes over from any older instance, then runs worker processes one at a time and picks restart,
 * update or quit from each exit outcome. The current worker and the superseded flag are shared
 * with the takeover callback under _gate, and repeated crashes are bounded by a sliding window.
 */
using System.Diagnostics;

using Compze.Internals.Logging;

using Quaviren.Diagnostics;
using Quaviren.Desktops;
using Quaviren.Settings;
using Quaviren.Updating;

using Vanara.PInvoke;

using static Vanara.PInvoke.Kernel32;

namespace Quaviren.Shell.Supervision;

internal sealed class Supervisor : IDisposable
{
	private static readonly ILogger Log = CompzeLogger.For<Supervisor>();

	private readonly IReadOnlyList<string> _workerArguments;
	private readonly WorkerJob _job = new();
	private readonly Lock _gate = new();

	private WorkerProcess? _worker;
	private bool _supersededByNewerSupervisor;

	private Supervisor(IReadOnlyList<string> workerArguments) => _workerArguments = workerArguments;

	public static int Run(string[] arguments)
	{
		// Logging is set up before anything else so even startup refusals are recorded; the
		// finally block flushes it on every exit path.
		Quaviren.Diagnostics.Logging.Configure(fileEnabled: true);
		try
		{
			CrashReporter.Install();
			Log.Info($"Supervisor starting (pid {Environment.ProcessId}, uiAccess: {UiAccess.IsGrantedToThisProcess}).");

			if (!VirtualDesktopCapabilities.ForThisMachine().IsSupported)
				return RefuseUnsupportedWindowsBuild();

			if (BuildExpiry.OfRunningBuild().IsTooOldToRunAsOf(DateTime.UtcNow))
				return EnforceBuildExpiry();

			using Supervisor supervisor = new(WorkerArgumentsFrom(arguments));
			using SingleApplicationInstanceManager instanceManager = new();
			// From here on, a newer supervisor's takeover calls OnSupersededByNewerSupervisor,
			// which kills the running worker and ends the loop.
			instanceManager.TakeOver(supervisor.OnSupersededByNewerSupervisor);

			return supervisor.SuperviseUntilDone();
		}
		finally
		{
			Quaviren.Diagnostics.Logging.Flush();
		}
	}

	/// <summary>
	/// The reset-notice marker is dropped from the forwarded arguments so it reaches only the one
	/// launch the loop chooses; if it were kept here, every restart would show the notice.
	/// </summary>
	private static IReadOnlyList<string> WorkerArgumentsFrom(IEnumerable<string> arguments) =>
		[.. arguments.Where(it => it != WorkerProcess.ConfigResetNoticeArgument)];

	private static int RefuseUnsupportedWindowsBuild()
	{
		Log.Warning($"Unsupported Windows build {Environment.OSVersion.Version}; Quaviren needs Windows 10 22H2 or Windows 11 22H2+. Not starting.");
		UnsupportedWindowsBuildNotice.Show();
		return 0;
	}

	private static int EnforceBuildExpiry()
	{
		Log.Warning($"This build is past its {BuildExpiry.MaximumSupportedBuildAgeInDays}-day lifetime; requiring an update before it can run.");

		if (ExpiredBuildNotice.AsksToUpdateNow() is false)
		{
			Log.Info("Expired build: the user cancelled the update; not starting.");
			return 0;
		}

		// The update check is async but this startup path is synchronous, so it runs on the thread
		// pool and this thread blocks for its result.
		bool updateStaged = Task.Run(AutoUpdater.EnsureLatestStagedIfInstalledAsync)
			.GetAwaiter().GetResult();

		if (updateStaged is false)
		{
			Log.Info("Expired build: no update could be staged (not installed, no feed, unreachable, or already the latest); not starting.");
			ExpiredBuildNotice.ShowCouldNotUpdate();
			return 0;
		}

		Log.Info("Expired build: update staged; applying it and relaunching into a fresh build.");
		ApplyUpdateAndRelaunch();
		return 0;
	}

	private int SuperviseUntilDone()
	{
		CrashBudget crashBudget = new();
		bool nextWorkerShowsConfigResetNotice = false;

		while (true)
		{
			WorkerOutcome outcome = RunOneWorker(nextWorkerShowsConfigResetNotice);
			// Cleared right after use so the notice shows on exactly one launch.
			nextWorkerShowsConfigResetNotice = false;

			// Checked before the outcome: a worker killed by a takeover exits with an unplanned
			// code that would otherwise read as a crash and be restarted.
			lock (_gate)
			{
				if (_supersededByNewerSupervisor)
					return 0;
			}

			switch (outcome)
			{
				case WorkerOutcome.QuitForGood:
					RestoreWindowsWallpaperIfManaged();
					return 0;
				case WorkerOutcome.Restart:
					continue;
				case WorkerOutcome.RestartShowingResetNotice:
					nextWorkerShowsConfigResetNotice = true;
					continue;
				case WorkerOutcome.ApplyUpdateAndRelaunch:
					ApplyUpdateAndRelaunch();
					return 0;
				case WorkerOutcome.Crashed:
					if (crashBudget.AllowsAnotherRestart())
					{
						Log.Warning("Worker exited unexpectedly; restarting it.");
						continue;
					}
					Log.Warning("Worker crashed repeatedly; giving up and exiting non-zero.");
					RestoreWindowsWallpaperIfManaged();
					return 1;
			}
		}
	}

	private static void RestoreWindowsWallpaperIfManaged()
	{
		// Reads the saved file afresh rather than an in-memory copy, so the value the worker last
		// saved is the one that counts.
		if (SettingsStore.Load().QuavirenManagesDesktopBackgrounds)
			ConfiguredWallpaperRestore.ToWindows();
	}

	/// <summary>
	/// Launches the elevated applier (it shows UAC), waits for it, then relaunches the app. If the
	/// applier is missing, the update cannot be installed now and stays pending.
	/// </summary>
	private static void ApplyUpdateAndRelaunch()
	{
		QuavirenInstallation installation = QuavirenInstallation.OfRunningComponent();

		if (File.Exists(installation.Applier) is false)
		{
			Log.Warning($"Cannot install the staged update now: the applier is missing at {installation.Applier}. It stays pending.");
			return;
		}

		Log.Info("Applying the staged update via the elevated applier (UAC); it installs the new version and flips `current`.");
		// Starting with the runas verb shows UAC; if the user declines, Process.Start throws and
		// neither the wait nor the relaunch happens: the update stays pending.
		Process? applier;
		try
		{
			applier = Process.Start(new ProcessStartInfo(installation.Applier) { UseShellExecute = true, Verb = "runas" });
		}
		catch (System.ComponentModel.Win32Exception exception)
		{
			Log.Warning($"Cannot install the staged update now: the applier could not be started ({exception.Message}). It stays pending.");
			return;
		}
		// Process.Start can return null when no new process is started; then there is nothing to
		// wait on and the relaunch follows at once.
		applier?.WaitForExit();
		Log.Info($"Applier exited with code {applier?.ExitCode}; relaunching {installation.App}.");
		// The app is relaunched whatever the applier's exit code was.
		Process.Start(new ProcessStartInfo(installation.App) { UseShellExecute = true });
	}

	private WorkerOutcome RunOneWorker(bool showResetNotice)
	{
		using (_gate.EnterScope())
		{
			// A takeover that landed between workers stops the launch; the check and the launch
			// share the lock so no takeover slips in between.
			if (_supersededByNewerSupervisor)
				return WorkerOutcome.QuitForGood;

			_worker = WorkerProcess.Launch(_workerArguments, showResetNotice, _job);
		}

		// Waits outside the lock so the takeover callback can take it and kill this worker
		// meanwhile.
		WorkerOutcome outcome = _worker.AwaitOutcome();

		using (_gate.EnterScope())
			_worker = null;

		return outcome;
	}

	private void OnSupersededByNewerSupervisor()
	{
		Log.Info("A newer supervisor took over; stopping our worker and exiting.");
		using (_gate.EnterScope())
		{
			_supersededByNewerSupervisor = true;
			_worker?.Kill();
		}
	}

	/// <summary>
	/// Closing the job kills any worker still running, through its kill-on-close limit.
	/// </summary>
	public void Dispose() => _job.Dispose();

	/// <summary>
	/// A worker that keeps dying would otherwise spin forever, so we only restart a bounded number of
	/// times in a short window. Crashes that age out are forgotten so a long-lived, occasionally
	/// crashing worker is never starved of restarts.
	/// </summary>
	private sealed class CrashBudget
	{
		private const int Limit = 3;
		private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

		private readonly Queue<TimingMark> _recentCrashes = new();

		/// <summary>
		/// Records this crash, drops entries older than the window, then allows a restart while at
		/// most three remain: a fourth crash within 60 seconds gives up, while a crash after a
		/// quiet minute counts alone.
		/// </summary>
		public bool AllowsAnotherRestart()
		{
			_recentCrashes.Enqueue(TimingMark.Now);
			while (_recentCrashes.Count > 0 && _recentCrashes.Peek().Elapsed > Window)
				_recentCrashes.Dequeue();
			return _recentCrashes.Count <= Limit;
		}
	}
}
