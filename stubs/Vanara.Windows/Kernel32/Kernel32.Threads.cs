// Stand-in for the Vanara.PInvoke.Kernel32 members the tree calls about threads and waiting
// (kernel32.dll): GetCurrentThreadId, INFINITE, WAIT_STATUS. Replaces the served package, which only
// binds kernel32.dll.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke;

public static partial class Kernel32
{
    public const uint INFINITE = 0xFFFF_FFFF;

    public enum WAIT_STATUS : uint
    {
        WAIT_OBJECT_0 = 0x0000_0000,
        WAIT_TIMEOUT = 0x0000_0102,
        WAIT_FAILED = 0xFFFF_FFFF,
    }

    [ThreadStatic] private static uint _threadId;
    private static int _fallbackThreadId = 0x50_0000;

    /// <summary>
    /// The calling thread's id, stable for the thread's life: the operating system's thread id where the
    /// platform gives it (Linux gettid, so it matches diagnostics tools), else an id the desktop hands out.
    /// </summary>
    public static uint GetCurrentThreadId()
    {
        if (_threadId != 0) return _threadId;
        try
        {
            _threadId = OperatingSystem.IsLinux() ? (uint)gettid() : 0;
        }
        catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException)
        {
            _threadId = 0;
        }
        if (_threadId == 0) _threadId = (uint)Interlocked.Increment(ref _fallbackThreadId);
        return _threadId;
    }

    [DllImport("libc", EntryPoint = "gettid")]
    private static extern int gettid();
}
