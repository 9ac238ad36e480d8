/*
 * Wraps a Windows job object that ties workers to the supervisor's lifetime: the constructor sets
 * kill-on-close, Add assigns a started process, and Dispose closes the handle, ending processes
 * still inside.
 */
using System.ComponentModel;
using System.Diagnostics;

using Vanara.PInvoke;

using static Vanara.PInvoke.Kernel32;

namespace Quaviren.Shell.Supervision;

internal sealed class WorkerJob : IDisposable
{
	private readonly SafeHJOB _job;

	public WorkerJob()
	{
		_job = CreateJobObject(null, null);

		JOBOBJECT_EXTENDED_LIMIT_INFORMATION limits = new()
		{
			BasicLimitInformation = new JOBOBJECT_BASIC_LIMIT_INFORMATION
			{
				// Killing the supervisor kills the worker with it, so a worker is never left orphaned.
				LimitFlags = JOBOBJECT_LIMIT_FLAGS.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE,
			},
		};
		SetInformationJobObject(_job, JOBOBJECTINFOCLASS.JobObjectExtendedLimitInformation, ref limits);
	}

	public void Add(Process worker)
	{
		// A failed assignment throws, so Launch never returns a worker left outside the job.
		if (AssignProcessToJobObject(_job, worker.Handle) is false)
		{
			throw new Win32Exception($"Could not place worker process {worker.Id} into the supervisor's kill-on-close job.");
		}
	}

	public void Dispose() => _job.Dispose();
}
