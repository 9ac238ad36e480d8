using System.Diagnostics;

using Compze.Internals.Logging;
using Quaviren.Foundation;

namespace Quaviren.Shell.Supervision;

/// <summary>
/// One launch of the application body (the worker): the same executable invoked with a private
/// marker argument. The supervisor's only view of the worker is its process handle and its exit
/// code, and the exit code is all it needs to tell the outcomes apart.
/// </summary>
internal sealed class WorkerProcess
{
	/// <summary>
	/// The argument carried over to the worker's process, telling it to run the application body
	/// instead of the supervisor; see the class remarks on <see cref="WorkerProcess" />.
	/// </summary>
	public const string WorkerArgument = "--worker";

	/// <summary>
	/// The argument carried over to the worker by a restart that follows an automatic settings reset:
	/// the worker shows its "settings reset" notice on launch.
	/// </summary>
	public const string ConfigResetNoticeArgument = "--config-reset-notice";

	private static readonly ILogger Log = CompzeLogger.For<WorkerProcess>();

	private readonly Process _process;

	private WorkerProcess(Process process) => _process = process;

	/// <summary>
	/// Starts the worker process and registers it with <paramref name="job" />.
	/// </summary>
	public static WorkerProcess Launch(IReadOnlyList<string> forwardedArguments, bool showConfigResetNotice, WorkerJob job)
	{
		// The worker is the same executable, told apart only by the worker argument that comes
		// first.
		ProcessStartInfo start = new(Environment.ProcessPath!)
		{
			UseShellExecute = true,
		};
		start.ArgumentList.Add(WorkerArgument);

		foreach (string argument in forwardedArguments)
		{
			start.ArgumentList.Add(argument);
		}

		if (showConfigResetNotice)
		{
			// Added after the forwarded arguments, which never include it themselves.
			start.ArgumentList.Add(ConfigResetNoticeArgument);
		}

		Process process = Process.Start(start)
			?? throw new InvalidOperationException("The worker process failed to start.");
		// Added to the job right after start; should it throw, the running process is never
		// tracked.
		job.Add(process);
		return new(process);
	}

	/// <summary>
	/// Blocks until the worker exits, then classifies the way it ended. Any exit code that is not one
	/// of the deliberate outcomes counts as a crash.
	/// </summary>
	public WorkerOutcome AwaitOutcome()
	{
		_process.WaitForExit();
		int exitCode = _process.ExitCode;
		Log.Info($"Worker (pid {_process.Id}) exited with code {exitCode}.");
		// These codes are the only channel back from the worker and must match the codes it exits
		// with.
		return exitCode switch
		{
			WorkerExitCode.QuitForGood => WorkerOutcome.QuitForGood,
			WorkerExitCode.Restart => WorkerOutcome.Restart,
			11 => WorkerOutcome.RestartShowingResetNotice,
			12 => WorkerOutcome.ApplyUpdateAndRelaunch,
			_ => WorkerOutcome.Crashed,
		};
	}

	public void Kill()
	{
		// Skips a worker that has already exited, the usual case when a takeover lands as it ends.
		if (_process.HasExited is false)
		{
			_process.Kill();
		}
	}
}
