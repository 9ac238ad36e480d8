// Stand-in for the Vanara.PInvoke.Kernel32 job-object API the supervisor's WorkerJob calls
// (kernel32.dll): jobs that track their processes, kill them on TerminateJobObject and, with
// JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE, when the job handle closes or this process exits.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class Kernel32
{
    /// <summary>A job object handle.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HJOB(IntPtr preexistingHandle) : ISyncHandle
    {
        private readonly IntPtr handle = preexistingHandle;

        public static HJOB NULL => new(IntPtr.Zero);

        public readonly bool IsNull => handle == IntPtr.Zero;

        public readonly bool IsInvalid => IsNull;

        public static implicit operator HJOB(IntPtr h) => new(h);

        public static explicit operator IntPtr(HJOB h) => h.handle;

        public readonly IntPtr DangerousGetHandle() => handle;
    }

    /// <summary>A job object handle that closes the job when disposed.</summary>
    public class SafeHJOB : SafeHANDLE, ISyncHandle
    {
        public SafeHJOB(IntPtr preexistingHandle, bool ownsHandle = true) : base(preexistingHandle, ownsHandle) { }

        public static implicit operator HJOB(SafeHJOB h) => h.handle;

        protected override bool InternalReleaseHandle() => JobObjects.Close(handle);
    }

    [Flags]
    public enum JOBOBJECT_LIMIT_FLAGS
    {
        JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000,
    }

    public enum JOBOBJECTINFOCLASS
    {
        JobObjectExtendedLimitInformation = 9,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct JOBOBJECT_BASIC_LIMIT_INFORMATION
    {
        public JOBOBJECT_LIMIT_FLAGS LimitFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
    {
        public JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
    }

    public static SafeHJOB CreateJobObject([Optional] SECURITY_ATTRIBUTES? lpJobAttributes, [Optional] string? lpName) => new(JobObjects.Create());

    /// <summary>Sets the job's limits (JobObjectExtendedLimitInformation); throws for an unknown job, as Vanara's wrapper does.</summary>
    public static void SetInformationJobObject(HJOB hJob, JOBOBJECTINFOCLASS jobObjectInfoClass, in JOBOBJECT_EXTENDED_LIMIT_INFORMATION jobObjectInfo)
    {
        if (jobObjectInfoClass != JOBOBJECTINFOCLASS.JobObjectExtendedLimitInformation ||
            !JobObjects.SetLimits(hJob.DangerousGetHandle(), jobObjectInfo.BasicLimitInformation.LimitFlags))
            throw new System.ComponentModel.Win32Exception(6);
    }

    /// <summary>
    /// Places a process in the job. <paramref name="hProcess"/> is a <see cref="Process.Handle"/> of a child of this
    /// process (matched against this process's children) or a process id.
    /// </summary>
    public static bool AssignProcessToJobObject(HJOB hJob, HPROCESS hProcess) =>
        JobObjects.Assign(hJob.DangerousGetHandle(), hProcess.DangerousGetHandle());

    /// <summary>Kills every process in the job (and the processes they started).</summary>
    public static bool TerminateJobObject(HJOB hJob, uint uExitCode) => JobObjects.Terminate(hJob.DangerousGetHandle());

    /// <summary>The jobs of this process.</summary>
    private static class JobObjects
    {
        private sealed class Job
        {
            internal JOBOBJECT_LIMIT_FLAGS Limits;
            internal readonly List<Process> Processes = [];
        }

        private static readonly Lock Gate = new();
        private static readonly Dictionary<nint, Job> Jobs = [];
        private static nint _nextHandle = 0x8_0010;
        private static bool _exitHooked;

        internal static nint Create()
        {
            lock (Gate)
            {
                if (!_exitHooked)
                {
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => CloseAllOnExit();
                    _exitHooked = true;
                }
                var handle = _nextHandle;
                _nextHandle += 4;
                Jobs[handle] = new Job();
                return handle;
            }
        }

        internal static bool SetLimits(nint handle, JOBOBJECT_LIMIT_FLAGS limits)
        {
            lock (Gate)
            {
                if (!Jobs.TryGetValue(handle, out var job)) return false;
                job.Limits = limits;
                return true;
            }
        }

        internal static bool Assign(nint handle, nint processHandle)
        {
            var process = ProcessOf(processHandle);
            lock (Gate)
            {
                if (!Jobs.TryGetValue(handle, out var job) || process is null)
                {
                    Marshal.SetLastPInvokeError(6); // ERROR_INVALID_HANDLE
                    return false;
                }
                if (Jobs.Values.Any(it => it.Processes.Any(member => member.Id == process.Id)))
                {
                    Marshal.SetLastPInvokeError(5); // ERROR_ACCESS_DENIED: already in a job
                    return false;
                }
                job.Processes.Add(process);
                return true;
            }
        }

        internal static bool Terminate(nint handle)
        {
            Process[] members;
            lock (Gate)
            {
                if (!Jobs.TryGetValue(handle, out var job))
                {
                    Marshal.SetLastPInvokeError(6);
                    return false;
                }
                members = [.. job.Processes];
            }
            Kill(members);
            return true;
        }

        internal static bool Close(nint handle)
        {
            Job? job;
            lock (Gate)
                if (!Jobs.Remove(handle, out job)) return false;
            if ((job.Limits & JOBOBJECT_LIMIT_FLAGS.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE) != 0) Kill([.. job.Processes]);
            return true;
        }

        private static void CloseAllOnExit()
        {
            nint[] handles;
            lock (Gate) handles = [.. Jobs.Keys];
            foreach (var handle in handles) Close(handle);
        }

        private static void Kill(IEnumerable<Process> processes)
        {
            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited) process.Kill(entireProcessTree: true);
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    // Already gone.
                }
            }
        }

        /// <summary>
        /// The process behind a handle: on Windows a process handle; here <see cref="Process.Handle"/> of one of this
        /// process's children (the same child's handle is the same value for every Process object of it), or a process id.
        /// </summary>
        private static Process? ProcessOf(nint handle)
        {
            foreach (var childId in ChildProcessIds())
            {
                try
                {
                    var child = Process.GetProcessById(childId);
                    if (child.Handle == handle) return child;
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Exited meanwhile.
                }
            }
            if (handle > 0 && handle <= int.MaxValue)
            {
                try
                {
                    return Process.GetProcessById((int)handle);
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
            return null;
        }

        private static IEnumerable<int> ChildProcessIds()
        {
            var self = Environment.ProcessId;
            if (!Directory.Exists("/proc")) return [];
            List<int> children = [];
            foreach (var directory in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(directory), out var id)) continue;
                try
                {
                    // /proc/<pid>/stat: "pid (comm) state ppid ..."; comm may hold spaces, so read after the last ')'.
                    var stat = File.ReadAllText(Path.Combine(directory, "stat"));
                    var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                    if (fields.Length > 1 && int.TryParse(fields[1], out var parent) && parent == self) children.Add(id);
                }
                catch (IOException)
                {
                    // Exited meanwhile.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return children;
        }
    }
}
