using System;
using System.ComponentModel;
using System.Diagnostics;
using Vanara.PInvoke;
using static Vanara.PInvoke.Kernel32;

namespace Quaviren.Supervisor.Supervision;

/// <summary>
/// A Windows job object that kills every process placed in it the moment its handle
/// closes — so a worker process can never outlive the supervisor that owns it,
/// whatever ends that parent (a normal Quaviren exit or an abrupt kill). Process exit
/// closes the handle, so this backstop runs inside the OS at a moment that cannot be skipped.
/// </summary>
internal sealed class WorkerJob : IDisposable
{
    private readonly SafeHJOB _job;

    public WorkerJob()
    {
        // Unnamed and with default security, so only this handle refers to the job, and closing it
        // ends the job.
        _job = CreateJobObject(null, null);

        JOBOBJECT_EXTENDED_LIMIT_INFORMATION limits = new()
        {
            BasicLimitInformation = new()
            {
                LimitFlags = JOBOBJECT_LIMIT_FLAGS.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE,
            },
        };
        // KILL_ON_JOB_CLOSE applies once the last job handle closes. That handle closes on Dispose
        // or when this process exits, however it ends.
        SetInformationJobObject(_job, JOBOBJECTINFOCLASS.JobObjectExtendedLimitInformation, ref limits);
    }

    /// <summary>
    /// Place the worker process into the job. Must happen before the worker can spawn
    /// anything itself, so the worker's own future children are covered as well.
    /// </summary>
    public void Add(Process worker)
    {
        // A worker that cannot be placed in the job would not be tied to the supervisor's
        // lifetime, so this is raised as an error rather than ignored.
        if (!AssignProcessToJobObject(_job, worker.Handle))
        {
            throw new Win32Exception($"Could not place worker process {worker.Id} into its kill-on-close job.");
        }
    }

    /// <summary>
    /// Kill every process still in the job right now, without waiting for the handle to close.
    /// </summary>
    public void Terminate()
    {
        // Every process in the job is ended with exit code 1, including any children the worker
        // spawned after being added.
        if (!TerminateJobObject(_job, 1))
        {
            throw new Win32Exception("Could not terminate the worker's kill-on-close job.");
        }
    }

    /// <summary>
    /// Closing the handle ends every process still in the job.
    /// </summary>
    public void Dispose() => _job.Dispose();
}
