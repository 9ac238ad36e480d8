using System.Collections.Concurrent;
using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.Input;

// Windows keyboard and mouse hooks are installed in a process-wide callback
// list, but are attached to the thread that calls SetWindowsHookEx. This owns
// one background thread that hosts such hooks and pumps their message queue.
//
// Computer Science: the public work API queues the work, posts a wake-up
// message to the pump's message queue via PostThreadMessage and, for Run,
// blocks the caller on a TaskCompletionSource. The pump drains the queue (and
// translates/dispatches every retrieved message) on its own thread, so any
// capability whose mutation rides on a Win32 hook or message loop is always
// installed, mutated, and removed by the same pump. On top of that primitive
// Run layers a synchronous-result variant (caller blocks and receives the
// work's return value), and Defer queues work without waiting for it.
// Win32 hooks are thread-bound: a hook installed on one thread never delivers
// to another's queue.
//
// Domain: Run blocks the posting thread only until that one item is done; the
// blocked thread does no pump work. Run called on the pump thread itself
// executes the work inline.
[AntiCorruptionLayer]
public sealed class InputHookThread : IDisposable
{
    private const uint Quit = 0x0012;            // WM_QUIT
    private const uint DrainQueuedWork = 0x8000; // WM_APP

    private readonly Thread _thread;
    private uint _threadId;
    private readonly ConcurrentQueue<Action> _work = new();
    private readonly ManualResetEventSlim _ready = new(false);

    public InputHookThread()
    {
        _thread = new Thread(PumpUntilQuit)
        {
            IsBackground = true,
            Name = "input hooks",
        };
        _thread.Start();
        // Waiting here ensures the queue exists and _threadId is set before the constructor
        // returns; a message posted any earlier would have no queue to land in.
        _ready.Wait();
    }

    // Pump-thread work that must hand a value back. Blocks until executed.
    public T Run<T>(Func<T> work)
    {
        // Overwritten by the lambda before Run returns, so the default is never handed back unless
        // the work throws.
        T result = default!;
        Run(() => { result = work(); });
        return result;
    }

    public void Run(Action work)
    {
        // On the pump thread the work runs inline; queuing it and then blocking on its own
        // completion would deadlock, because the only thread that drains the queue would be the
        // one waiting.
        if (Thread.CurrentThread == _thread)
        {
            work();
            return;
        }

        var done = new TaskCompletionSource();
        Post(() =>
        {
            try
            {
                work();
                done.SetResult();
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        });

        // Blocks this caller until the pump has run the item; an exception thrown by the work is
        // rethrown here on the caller's thread.
        done.Task.GetAwaiter().GetResult();
    }

    public void Defer(Action work) => Post(work);

    private void Post(Action work)
    {
        _work.Enqueue(work);
        // The posted message only wakes the pump; the work itself travels through the concurrent
        // queue.
        User32.PostThreadMessage(_threadId, DrainQueuedWork, nint.Zero, nint.Zero);
    }

    public void Dispose()
    {
        // Dispose must not run on the pump thread, because the Join would then wait for the thread
        // to end itself.
        User32.PostThreadMessage(_threadId, Quit, nint.Zero, nint.Zero);
        _thread.Join();
        _ready.Dispose();
    }

    [AntiCorruptionLayer]
    private static class Native
    {
        private const uint WmUser = 0x0400;

        public static void ForceMessageQueueToExist()
        {
            _ = User32.PeekMessage(out _, HWND.NULL, WmUser, WmUser, User32.PM.PM_NOREMOVE);
        }
    }

    private void PumpUntilQuit()
    {
        // A thread gets a message queue only after its first message call. This must come before
        // _ready is set, or a PostThreadMessage from another thread would fail.
        Native.ForceMessageQueueToExist();
        _threadId = Kernel32.GetCurrentThreadId();
        _ready.Set();

        while (User32.GetMessage(out var message) > 0)
        {
            // Queued work runs on every retrieved message, not only on the wake-up one, so work
            // left behind by an earlier wake-up still gets drained.
            DrainQueuedWorkNow();
            User32.TranslateMessage(ref message);
            User32.DispatchMessage(ref message);
        }

        // GetMessage returns zero on WM_QUIT; this drain runs whatever was queued before the quit.
        DrainQueuedWorkNow();
    }

    private void DrainQueuedWorkNow()
    {
        while (_work.TryDequeue(out var action))
        {
            action();
        }
    }
}
