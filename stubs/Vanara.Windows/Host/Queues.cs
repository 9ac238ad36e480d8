// Stand-in for user32's per-thread message queues: posted and sent messages, the message loop
// (PeekMessage/GetMessage/DispatchMessage), MsgWaitForMultipleObjectsEx, and what other apps' windows
// do with the messages sent to them.
using Microsoft.Win32.SafeHandles;
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

/// <summary>A thread's message queue: posted messages, incoming sent calls (sent messages, hooks, WinEvents).</summary>
internal sealed class ThreadQueue(uint threadId, Thread thread)
{
    internal readonly uint ThreadId = threadId;
    internal readonly Thread Thread = thread;
    internal readonly List<(MSG Message, uint Kind)> Posted = [];
    internal readonly Queue<Action> Incoming = new();
    internal readonly AutoResetEvent Wake = new(false);

    /// <summary>Something arrived since the thread last looked at its queue (the QS wake bits).</summary>
    internal bool Unseen;

    internal HostWindow? Active;
    internal HostWindow? Focus;

    internal bool IsAlive => Thread.IsAlive;
}

public sealed partial class DesktopHost
{
    private readonly Dictionary<uint, ThreadQueue> _queues = [];

    /// <summary>The calling thread's queue, made on first use (as user32 makes one on a thread's first USER call).</summary>
    internal ThreadQueue CurrentQueueLocked()
    {
        var threadId = Kernel32.GetCurrentThreadId();
        if (_queues.TryGetValue(threadId, out var queue) && queue.Thread == Thread.CurrentThread) return queue;
        queue = new ThreadQueue(threadId, Thread.CurrentThread);
        _queues[threadId] = queue;
        return queue;
    }

    internal ThreadQueue CurrentQueue()
    {
        lock (Sync) return CurrentQueueLocked();
    }

    private ThreadQueue? ExistingCurrentQueue()
    {
        lock (Sync)
            return _queues.TryGetValue(Kernel32.GetCurrentThreadId(), out var queue) && queue.Thread == Thread.CurrentThread ? queue : null;
    }

    private ThreadQueue? LiveQueueLocked(uint threadId) =>
        _queues.TryGetValue(threadId, out var queue) && queue.IsAlive ? queue : null;

    internal static void PostLocked(ThreadQueue queue, MSG message, uint kind)
    {
        queue.Posted.Add((message, kind));
        queue.Unseen = true;
        queue.Wake.Set();
    }

    /// <summary>Queues a call to run on the queue's thread the next time it pumps.</summary>
    internal static void CallLocked(ThreadQueue queue, Action call)
    {
        queue.Incoming.Enqueue(call);
        queue.Unseen = true;
        queue.Wake.Set();
    }

    /// <summary>Runs the calls sent to this thread (sent messages, hook and WinEvent callbacks).</summary>
    internal void RunIncoming(ThreadQueue queue)
    {
        while (true)
        {
            Action call;
            lock (Sync)
            {
                if (queue.Incoming.Count == 0) return;
                call = queue.Incoming.Dequeue();
            }
            call();
        }
    }

    internal static MSG NewMessage(nint hwnd, uint message, nint wParam, nint lParam, POINT cursor) =>
        new(new HWND(hwnd), message, wParam, lParam, cursor, unchecked((uint)Environment.TickCount));

    // ---------------------------------------------------------------- sending and posting

    /// <summary>The window procedure of one of this process's windows (DefWindowProc for system classes).</summary>
    internal nint CallProcedure(HostWindow window, uint message, nint wParam, nint lParam)
    {
        if (window.Destroyed) return 0;
        var procedure = window.Procedure;
        return procedure is null ? DefaultProcedure(window.Hwnd, message, wParam, lParam) : procedure(window.Hwnd, message, wParam, lParam);
    }

    internal nint DefaultProcedure(HWND hwnd, uint message, nint wParam, nint lParam)
    {
        if (message == Wm.Close) DestroyWindow(hwnd.DangerousGetHandle());
        return 0;
    }

    /// <summary>Delivers a notification without waiting: directly on the window's own thread, else queued to it.</summary>
    internal void Notify(HostWindow window, uint message, nint wParam, nint lParam)
    {
        if (!IsOwn(window)) return;
        if (window.ThreadId == Kernel32.GetCurrentThreadId())
        {
            CallProcedure(window, message, wParam, lParam);
            return;
        }
        lock (Sync)
            if (LiveQueueLocked(window.ThreadId) is { } queue)
                CallLocked(queue, () => CallProcedure(window, message, wParam, lParam));
    }

    /// <summary>A system broadcast (WM_DISPLAYCHANGE, WM_SETTINGCHANGE...): every top-level window of this process gets it, hidden ones too.</summary>
    internal void Broadcast(uint message, nint wParam, nint lParam)
    {
        HostWindow[] targets;
        lock (Sync) targets = [.. Root.Children.Where(IsOwn)];
        foreach (var window in targets) Notify(window, message, wParam, lParam);
    }

    /// <summary>SendMessage(Timeout): same thread calls the procedure, another thread gets it through its queue.</summary>
    internal nint Send(HWND hwnd, uint message, nint wParam, nint lParam, uint timeoutMilliseconds, out bool delivered)
    {
        HostWindow? window;
        ThreadQueue? target = null;
        lock (Sync)
        {
            delivered = false;
            window = FindOrFail(hwnd);
            if (window is null) return 0;
            if (IsOwn(window) && window.ThreadId != Kernel32.GetCurrentThreadId())
            {
                target = LiveQueueLocked(window.ThreadId);
                if (target is null)
                {
                    Err.Set(Err.InvalidWindowHandle);
                    return 0;
                }
            }
        }
        if (!IsOwn(window))
        {
            delivered = true;
            return OtherAppProcedure(window, message, wParam, lParam);
        }
        if (target is null)
        {
            delivered = true;
            return CallProcedure(window, message, wParam, lParam);
        }
        var done = new ManualResetEvent(false);
        nint result = 0;
        lock (Sync)
            CallLocked(target, () =>
            {
                try { result = CallProcedure(window, message, wParam, lParam); }
                finally { done.Set(); }
            });
        delivered = WaitWhilePumping(done, timeoutMilliseconds);
        if (!delivered) Err.Set(Err.Timeout);
        return delivered ? result : 0;
    }

    /// <summary>Waits for another thread's answer, running the calls sent to this thread meanwhile (as user32 does).</summary>
    internal bool WaitWhilePumping(WaitHandle done, uint timeoutMilliseconds)
    {
        var own = ExistingCurrentQueue();
        var deadline = timeoutMilliseconds == Kernel32.INFINITE ? long.MaxValue : Environment.TickCount64 + timeoutMilliseconds;
        while (true)
        {
            var remaining = deadline == long.MaxValue ? Timeout.Infinite : (int)Math.Max(0, deadline - Environment.TickCount64);
            var signalled = own is null
                ? (done.WaitOne(remaining) ? 0 : WaitHandle.WaitTimeout)
                : WaitHandle.WaitAny([done, own.Wake], remaining);
            if (signalled == 0) return true;
            if (signalled == WaitHandle.WaitTimeout) return false;
            RunIncoming(own!);
        }
    }

    internal bool Post(HWND hwnd, uint message, nint wParam, nint lParam)
    {
        List<HostWindow> otherApps = [];
        lock (Sync)
        {
            var cursor = _cursor;
            if (hwnd.IsNull)
            {
                PostLocked(CurrentQueueLocked(), NewMessage(0, message, wParam, lParam, cursor), KindOf(message));
                return true;
            }
            if (hwnd == HWND.HWND_BROADCAST)
            {
                foreach (var window in Root.Children.ToArray())
                {
                    if (!IsOwn(window)) otherApps.Add(window);
                    else if (LiveQueueLocked(window.ThreadId) is { } queue)
                        PostLocked(queue, NewMessage(window.Handle, message, wParam, lParam, cursor), KindOf(message));
                }
            }
            else
            {
                var window = FindOrFail(hwnd);
                if (window is null) return false;
                if (!IsOwn(window)) otherApps.Add(window);
                else
                {
                    var queue = LiveQueueLocked(window.ThreadId);
                    if (queue is null)
                    {
                        Err.Set(Err.InvalidWindowHandle);
                        return false;
                    }
                    PostLocked(queue, NewMessage(window.Handle, message, wParam, lParam, cursor), KindOf(message));
                }
            }
        }
        // Other apps handle their posted messages on their own threads, later.
        foreach (var window in otherApps)
            ThreadPool.QueueUserWorkItem(_ => OtherAppProcedure(window, message, wParam, lParam));
        return true;
    }

    internal bool PostThread(uint threadId, uint message, nint wParam, nint lParam)
    {
        lock (Sync)
        {
            var queue = LiveQueueLocked(threadId);
            if (queue is null)
            {
                Err.Set(Err.InvalidThreadId);
                return false;
            }
            PostLocked(queue, NewMessage(0, message, wParam, lParam, _cursor), KindOf(message));
            return true;
        }
    }

    private static uint KindOf(uint message) => message switch
    {
        >= Wm.KeyDown and <= 0x0109 => Qs.Key,
        Wm.MouseMove => Qs.MouseMove,
        >= Wm.LButtonDown and <= 0x020E => Qs.MouseButton,
        _ => Qs.PostMessage | Qs.AllPostMessage,
    };

    /// <summary>What the apps owning other processes' windows (Explorer, other apps) do with a message.</summary>
    private nint OtherAppProcedure(HostWindow window, uint message, nint wParam, nint lParam)
    {
        using var _ = ActAs(window.ProcessId, window.ThreadId);
        lock (Sync)
        {
            if (window.Destroyed) return 0;
            switch (message)
            {
                case Wm.SpawnWorkerW when window == Progman:
                    EnsureWallpaperWorkerLocked();
                    return 0;
                case Wm.Close when !IsShell(window):
                    RemoveLocked(DoomedBy(window));
                    return 0;
                default:
                    return 0;
            }
        }
    }

    // ---------------------------------------------------------------- the message loop

    internal bool Peek(out MSG message, HWND hwnd, uint filterMin, uint filterMax, bool remove)
    {
        var queue = CurrentQueue();
        RunIncoming(queue);
        lock (Sync)
        {
            queue.Unseen = false;
            return TakeLocked(queue, hwnd.DangerousGetHandle(), filterMin, filterMax, remove, out message);
        }
    }

    internal int Get(out MSG message, HWND hwnd, uint filterMin, uint filterMax)
    {
        var queue = CurrentQueue();
        var filter = hwnd.DangerousGetHandle();
        lock (Sync)
        {
            if (filter is not (0 or -1) && Find(filter) is null)
            {
                Err.Set(Err.InvalidWindowHandle);
                message = default;
                return -1;
            }
        }
        while (true)
        {
            RunIncoming(queue);
            lock (Sync)
            {
                queue.Unseen = false;
                if (TakeLocked(queue, filter, filterMin, filterMax, remove: true, out message))
                    return message.message == Wm.Quit ? 0 : 1;
            }
            queue.Wake.WaitOne();
        }
    }

    private bool TakeLocked(ThreadQueue queue, nint filter, uint filterMin, uint filterMax, bool remove, out MSG message)
    {
        for (var index = 0; index < queue.Posted.Count; index++)
        {
            var candidate = queue.Posted[index].Message;
            if (!Matches(candidate, filter, filterMin, filterMax)) continue;
            if (remove) queue.Posted.RemoveAt(index);
            message = candidate;
            return true;
        }
        message = default;
        return false;
    }

    private bool Matches(MSG message, nint filter, uint filterMin, uint filterMax)
    {
        var target = message.hwnd.DangerousGetHandle();
        if (filter == -1 && target != 0) return false;
        if (filter is not (0 or -1) && target != filter)
        {
            var window = Find(target);
            var ancestor = Find(filter);
            if (window is null || ancestor is null || !IsAncestor(ancestor, window)) return false;
        }
        if (message.message == Wm.Quit || (filterMin == 0 && filterMax == 0)) return true;
        return message.message >= filterMin && message.message <= filterMax;
    }

    internal nint Dispatch(in MSG message)
    {
        HostWindow? window;
        lock (Sync)
        {
            window = Find(message.hwnd);
            if (window is null || !IsOwn(window) || window.ThreadId != Kernel32.GetCurrentThreadId()) return 0;
        }
        return CallProcedure(window, message.message, message.wParam, message.lParam);
    }

    /// <summary>TranslateMessage: posts WM_CHAR/WM_SYSCHAR for key presses that type a character.</summary>
    internal bool Translate(in MSG message)
    {
        if (message.message is not (Wm.KeyDown or Wm.KeyUp or Wm.SysKeyDown or Wm.SysKeyUp)) return false;
        if (message.message is Wm.KeyDown or Wm.SysKeyDown)
        {
            lock (Sync)
            {
                var character = CharacterOf((int)message.wParam, IsKeyDownLocked(0x10));
                if (character != '\0')
                    PostLocked(CurrentQueueLocked(),
                        NewMessage(message.hwnd.DangerousGetHandle(), message.message == Wm.KeyDown ? Wm.Char : Wm.SysChar, character, message.lParam, _cursor),
                        Qs.Key);
            }
        }
        return true;
    }

    private static char CharacterOf(int virtualKey, bool shift) => virtualKey switch
    {
        >= 'A' and <= 'Z' => shift ? (char)virtualKey : char.ToLowerInvariant((char)virtualKey),
        >= '0' and <= '9' when !shift => (char)virtualKey,
        0x20 => ' ',
        0x0D => '\r',
        0x09 => '\t',
        0x08 => '\b',
        0x1B => '\u001B',
        _ => '\0',
    };

    /// <summary>MsgWaitForMultipleObjectsEx over .NET wait handles' raw handles and the thread's queue.</summary>
    internal uint MsgWait(HANDLE[]? handles, uint count, uint timeoutMilliseconds, uint wakeMask, uint flags)
    {
        const uint WaitTimeout = 0x102, WaitFailed = 0xFFFF_FFFF, InputAvailable = 0x4;
        var queue = CurrentQueue();
        List<WaitHandle> borrowed = [];
        try
        {
            if (count > 63 || (count > 0 && (handles is null || handles.Length < count)))
            {
                Err.Set(Err.InvalidParameter);
                return WaitFailed;
            }
            for (var index = 0; index < count; index++)
            {
                var raw = handles![index].DangerousGetHandle();
                if (raw is 0 or -1)
                {
                    Err.Set(Err.InvalidHandle);
                    return WaitFailed;
                }
                borrowed.Add(new BorrowedWaitHandle(raw));
            }
            WaitHandle[] waitOn = [.. borrowed, queue.Wake];
            var deadline = timeoutMilliseconds == Kernel32.INFINITE ? long.MaxValue : Environment.TickCount64 + timeoutMilliseconds;
            while (true)
            {
                lock (Sync)
                {
                    var waiting = ((wakeMask & Qs.SendMessage) != 0 && queue.Incoming.Count > 0) ||
                                  queue.Posted.Any(it => (it.Kind & wakeMask) != 0);
                    if (waiting && ((flags & InputAvailable) != 0 || queue.Unseen)) return count;
                }
                var remaining = deadline == long.MaxValue ? Timeout.Infinite : (int)Math.Max(0, deadline - Environment.TickCount64);
                var signalled = WaitHandle.WaitAny(waitOn, remaining);
                if (signalled == WaitHandle.WaitTimeout) return WaitTimeout;
                if (signalled < count) return (uint)signalled;
            }
        }
        catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException or ArgumentException)
        {
            Err.Set(Err.InvalidHandle);
            return WaitFailed;
        }
        finally
        {
            foreach (var handle in borrowed) handle.Dispose();
        }
    }

    /// <summary>A wait handle over another .NET wait handle's raw handle, not owning it.</summary>
    private sealed class BorrowedWaitHandle : WaitHandle
    {
        internal BorrowedWaitHandle(nint handle) => SafeWaitHandle = new SafeWaitHandle(handle, ownsHandle: false);
    }
}
