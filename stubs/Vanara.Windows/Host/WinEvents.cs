// Stand-in for user32's out-of-context WinEvent hooks (SetWinEventHook): the model's changes raise
// events that are delivered on each hooking thread's queue when that thread pumps.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

public sealed partial class DesktopHost
{
    private sealed record WinEventHook(nint Handle, uint Min, uint Max, User32.WinEventProc Procedure, uint ProcessId, uint ThreadId, uint Flags, ThreadQueue Queue);

    private readonly List<WinEventHook> _winEventHooks = [];
    private nint _nextWinEventHook = 0x3_0010;

    internal nint SetWinEventHook(uint min, uint max, User32.WinEventProc? procedure, uint processId, uint threadId, uint flags)
    {
        lock (Sync)
        {
            if (procedure is null || min > max)
            {
                Err.Set(Err.InvalidParameter);
                return 0;
            }
            var hook = new WinEventHook(_nextWinEventHook, min, max, procedure, processId, threadId, flags, CurrentQueueLocked());
            _nextWinEventHook += 4;
            _winEventHooks.Add(hook);
            return hook.Handle;
        }
    }

    internal bool UnhookWinEvent(nint handle)
    {
        lock (Sync)
        {
            if (_winEventHooks.RemoveAll(it => it.Handle == handle) > 0) return true;
            Err.Set(Err.InvalidHandle);
            return false;
        }
    }

    internal void RaiseLocked(User32.EventConstant winEvent, HostWindow window) =>
        RaiseLocked(winEvent, window, User32.ObjectIdentifier.OBJID_WINDOW);

    /// <summary>Queues the event to every hook whose range and filters take it; the origin is the thread that made the change.</summary>
    internal void RaiseLocked(User32.EventConstant winEvent, HostWindow window, User32.ObjectIdentifier objectId)
    {
        const uint SkipOwnThread = 0x1, SkipOwnProcess = 0x2;
        var (originProcess, originThread) = Origin();
        var time = unchecked((uint)Environment.TickCount);
        var code = (uint)winEvent;
        foreach (var hook in _winEventHooks)
        {
            if (code < hook.Min || code > hook.Max || !hook.Queue.IsAlive) continue;
            if (hook.ProcessId != 0 && hook.ProcessId != originProcess) continue;
            if (hook.ThreadId != 0 && hook.ThreadId != originThread) continue;
            if ((hook.Flags & SkipOwnProcess) != 0 && originProcess == OwnProcessId) continue;
            if ((hook.Flags & SkipOwnThread) != 0 && originThread == hook.Queue.ThreadId) continue;
            var installed = hook;
            CallLocked(hook.Queue, () =>
            {
                bool stillInstalled;
                lock (Sync) stillInstalled = _winEventHooks.Contains(installed);
                if (stillInstalled)
                    installed.Procedure(new User32.HWINEVENTHOOK(installed.Handle), winEvent, window.Hwnd, objectId, 0, originThread, time);
            });
        }
    }
}
