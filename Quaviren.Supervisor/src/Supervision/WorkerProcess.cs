using System.ComponentModel;
using System.Diagnostics;
using Compze.Internals.Logging;
using Compze.Threading;
using Quaviren.Diagnostics;
using Quaviren.Foundation;

namespace Quaviren.Supervisor.Supervision;

/// <summary>
/// One launched worker process, as the supervisor sees it.
/// </summary>
/// <remarks>
/// Exception-free by design, at the boundary where a worker exit code becomes
/// an internal decision. A process that will not exit, or whose handle (or the
/// kill-on-close job that owns it) is gone by the time it needs to be killed, is
/// the <i>expected</i> slow path, not an exceptional one: the supervised loop must
/// be able to route it to force-kill without unwinding through an exception to find
/// out it happened.
/// </remarks>
internal sealed class WorkerProcess : IDisposable
{
    private readonly Process _process;
    private readonly WorkerJob _job;
    private readonly TimingMark _launchedAt;
    private TimeSpan? _ranFor;
    private readonly int _processId;
    private readonly IMonitor _handleMonitor = IMonitor.New();

    private bool _disposed;
    private bool _forceKillAttempted;

    /// <summary>How long a kill path waits to confirm the process actually died.</summary>
    /// <remarks>
    /// Terminating a process is not synchronous with its handle becoming observable as
    /// dead: the OS tears the handle state down after the process object has returned.
    /// A check made immediately after a kill request can therefore report "still alive"
    /// for a process that did, a moment later, go. This grace, on top of the kill's own
    /// synchronous call, is long enough to cover that handoff without stalling the
    /// supervised loop, which only ever reaches the kill path when the worker has already
    /// failed to exit within the kill timeout (seconds), never on the routine path. It is
    /// a confirmation probe only; no kill is ever retried after it, because retrying a
    /// force-kill against a process that already exited risks terminating a reused PID.
    /// </remarks>
    private static readonly TimeSpan ForceKillConfirmationGrace = TimeSpan.FromSeconds(2);

    private static readonly ILogger Log = CompzeLogger.For<WorkerProcess>();

    private WorkerProcess(Process process, WorkerJob job)
    {
        _process = process;
        _job = job;
        // Captured once here, so log lines still carry the id after the handle is disposed, when
        // reading Process.Id could no longer be done.
        _processId = process.Id;
        _launchedAt = TimingMark.Now;
    }

    /// <summary>Launches the worker executable beside <paramref name="supervisorExecutable"/> (the running
    /// supervisor's own), marked as launched by the supervisor and given the supervisor's arguments after that.</summary>
    public static WorkerProcess Launch(string? supervisorExecutable, IReadOnlyList<string> forwardedArguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = DeploymentLayout.WorkerBeside(supervisorExecutable),
            UseShellExecute = true,
        };
        startInfo.ArgumentList.Add(WorkerLaunchArguments.LaunchedBySupervisor);
        foreach (var argument in forwardedArguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Process.Start returns null when the shell reuses an existing process instead of creating
        // one; there is then nothing to supervise, so that case throws.
        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The worker process failed to start.");

        // Assign the job right after the start, before the worker has had time to create
        // anything the job has to own.
        var job = new WorkerJob();
        // Between Process.Start and this call the worker runs outside the job, so anything it
        // spawns in that window is not owned by it.
        job.Add(process);

        return new WorkerProcess(process, job);
    }

    /// <summary>Waits for the worker to exit and says why it exited.</summary>
    public WorkerOutcome AwaitOutcome()
    {
        // Blocks without a bound; a hung worker is ended from another thread by Kill or ForceKill,
        // which makes this return.
        _process.WaitForExit();
        _ranFor = _launchedAt.Elapsed;
        var exitCode = _process.ExitCode;

        Log.Info($"Worker (pid {_processId}) exited with code {exitCode}.");

        // Only 0 and 10 carry meaning; any other code, negative ones included, counts as a crash.
        return exitCode switch
        {
            WorkerExitCode.QuitForGood => WorkerOutcome.QuitForGood,
            WorkerExitCode.Restart => WorkerOutcome.Restart,
            _ => WorkerOutcome.Crashed,
        };
    }

    /// <summary>How long the worker ran: from its launch to its exit once <see cref="AwaitOutcome"/> has seen it
    /// exit, and so far until then.</summary>
    public TimeSpan RanFor => _ranFor ?? _launchedAt.Elapsed;

    /// <summary>Kills the process, also killing anything it spawned. Idempotent and a no-op once disposed.</summary>
    public void Kill()
    {
        _handleMonitor.Locked(() =>
        {
            // Checked under the same lock Dispose takes, so the handle is never touched once it is
            // disposed, and a process that already exited is never killed again.
            if (_disposed || HasReallyExited())
            {
                return;
            }

            try
            {
                _process.Kill();
            }
            catch (Win32Exception refused)
            {
                // Reached only for a process whose handle the OS refuses to grant
                // PROCESS_TERMINATE on. The job still owns the process, so the
                // kill-on-close job terminates it when the supervisor exits.
                Log.Warning(
                    $"Process.Kill on worker pid {_processId} was refused during handoff: {refused.Message} (Win32 0x{refused.NativeErrorCode:X8}); the kill-on-close job will terminate it when this supervisor exits.");
            }
            catch (InvalidOperationException)
            {
                // The process had already exited on its own; nothing to kill.
            }
        });
    }

    /// <summary>
    /// Kills a worker that is NOT heeding a graceful stop, by whatever means the OS offers:
    /// <see cref="Process.Kill()"/> first (TerminateProcess), then, if that fails, the
    /// kill-on-close job's TerminateJobObject, which acts on the job rather than the
    /// process's own handle, so it can land on a process that refuses to be killed directly.
    /// </summary>
    public void ForceKill()
    {
        try
        {
            _handleMonitor.Locked(() =>
            {
                if (_disposed || HasReallyExited())
                {
                    Log.Info($"Worker (pid {_processId}) exited on its own before the force-kill ran; nothing to force.");
                    return;
                }

                // Only one attempt is ever made per worker: a second round could land on a reused
                // PID once the first one took effect late.
                if (_forceKillAttempted)
                {
                    Log.Warning(
                        $"Worker (pid {_processId}) is still hung after an earlier force-kill attempt; not killing it again.");
                    return;
                }

                // Set before either mechanism runs, so even an exception thrown partway through
                // still counts as the one attempt.
                _forceKillAttempted = true;

                // Each mechanism waits up to ForceKillConfirmationGrace to confirm death, so the
                // whole force-kill can hold the lock for roughly twice that (about 4s).
                if (TerminateViaProcessKill())
                {
                    return;
                }

                // Reached only when Process.Kill did not show as dead within the grace, whether it
                // threw or returned cleanly.
                if (TerminateViaKillOnCloseJob())
                {
                    return;
                }

                Log.Warning(
                    $"Worker (pid {_processId}) is STILL alive after both Process.Kill and the kill-on-close job termination; the supervisor cannot force it dead. It is likely wedged mid-exit in native teardown.");
            });
        }
        catch (Exception ex)
        {
            // The supervised loop must survive a hung worker. A force-kill against a
            // process that has already started going is the one place an exception is
            // plausible; it is logged and the supervisor carries on.
            Log.Error(ex, $"Forcing the hung worker (pid {_processId}) threw unexpectedly; the supervisor survives, but the worker may still be alive.");
        }
    }

    /// <summary>First force-kill mechanism: <see cref="Process.Kill()"/>, which calls TerminateProcess.</summary>
    private bool TerminateViaProcessKill()
    {
        try
        {
            _process.Kill();
            Log.Info($"Process.Kill (TerminateProcess) on worker pid {_processId} returned without error.");
        }
        catch (Win32Exception nativeFailure)
        {
            // TerminateProcess itself refused. Not a failure of the force-kill overall while
            // the job still holds the process, so the caller falls through to
            // TerminateViaKillOnCloseJob rather than giving up here.
            Log.Warning(
                $"Process.Kill on worker pid {_processId} failed: {nativeFailure.Message} (Win32 0x{nativeFailure.NativeErrorCode:X8}).");
        }
        catch (InvalidOperationException alreadyGone)
        {
            // Still confirmed through ReportWhetherDied, because an exit in this window means the
            // process is already gone and is not a failure.
            Log.Warning($"Process.Kill on worker pid {_processId} could not run: {alreadyGone.Message}.");
        }

        // Decided by observation, not by whether Kill threw, since a call can return cleanly while
        // the process stays alive.
        return ReportWhetherDied("Process.Kill");
    }

    /// <summary>
    /// Last-resort force-kill: <see cref="WorkerJob.Terminate"/>, which calls
    /// TerminateJobObject. Needs only the job handle the supervisor itself holds, so it can
    /// kill a worker whose own process handle left it unkillable.
    /// </summary>
    private bool TerminateViaKillOnCloseJob()
    {
        try
        {
            _job.Terminate();
            Log.Info($"TerminateJobObject on worker pid {_processId}'s kill-on-close job returned without error.");
        }
        catch (Win32Exception nativeFailure)
        {
            Log.Warning(
                $"TerminateJobObject on worker pid {_processId}'s job failed: {nativeFailure.Message} (Win32 0x{nativeFailure.NativeErrorCode:X8}).");
        }

        return ReportWhetherDied("Job-object kill");
    }

    /// <summary>Confirms whether the process actually died within the grace window, and logs the outcome.</summary>
    private bool ReportWhetherDied(string mechanism)
    {
        if (HasDiedWithin(ForceKillConfirmationGrace))
        {
            Log.Warning($"{mechanism} killed worker pid {_processId}.");
            return true;
        }

        Log.Warning($"{mechanism} did NOT kill worker pid {_processId}; it is still alive {ForceKillConfirmationGrace.TotalSeconds:F0}s later.");
        return false;
    }

    private bool HasReallyExited()
    {
        // A non-blocking wait: true only once the OS has recorded the process's exit code,
        // which is the actual truth about whether it is still running.
        return _process.WaitForExit(0);
    }

    /// <summary>
    /// Waits up to <paramref name="grace"/> for the process to report dead, and returns
    /// whether it did. Bounded, never an unbounded wait, so a kill request whose effect is
    /// async (TerminateProcess OR TerminateJobObject) cannot stall the supervised loop
    /// here.
    /// </summary>
    private bool HasDiedWithin(TimeSpan grace)
    {
        // The int cast is fine for a grace measured in seconds; a span above int.MaxValue
        // milliseconds would overflow.
        return _process.WaitForExit((int)grace.TotalMilliseconds);
    }

    public void Dispose()
    {
        _handleMonitor.Locked(() =>
        {
            // Any concurrent Kill or ForceKill must wait for this teardown to finish, and
            // then see _disposed true instead of racing a disposed process handle.
            _disposed = true;
            // The job is disposed first; closing a kill-on-close job handle terminates the worker
            // if it is still running.
            _job.Dispose();
            _process.Dispose();
        });
    }
}
