/*
 * Runs work on one background thread, made STA where COM exists, which pumps Windows messages
 * between work items. Post enqueues an item and sets the event to wake the pump; Run posts an item
 * and blocks until it completes, rethrowing its exception, or runs it inline when called on that
 * thread. The pump drains the queue, then sleeps until the event is set or input arrives, then
 * dispatches every pending message. Dispose queues a stop item behind earlier work, joins the
 * thread, then frees the event.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Compze.Contracts;
using Quaviren.Foundation.Infrastructure;
using Microsoft.Win32.SafeHandles;
using Vanara.PInvoke;

namespace Quaviren.Foundation.COM;

public interface IApartmentThread
{
    T Run<T>(Func<T> work);

    void Run(Action work);

    void Post(Action work);
}

public sealed class StaApartmentThread : IApartmentThread, IDisposable
{
    private readonly Thread _thread;
    private readonly ConcurrentQueue<Action> _work = new();
    private readonly AutoResetEvent _workArrived = new(false);

    //! Written on the apartment thread (the shutdown work item) and read there
    private bool _running = true;

    public StaApartmentThread()
    {
        _thread = new Thread(PumpUntilStopped) { IsBackground = true, Name = "STA apartment" };
        // Try: where there is no COM (Linux), the thread pumps its queue without an apartment.
        _thread.TrySetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public T Run<T>(Func<T> work)
    {
        var result = default(T)!;
        Run(() => { result = work(); });

        return result;
    }

    public void Run(Action work)
    {
        // Posting from the apartment thread would block that thread on its own queue, so nested
        // calls run inline.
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
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        });
        // GetResult rethrows the work's exception here, on the caller's thread.
        done.Task.GetAwaiter().GetResult();
    }

    public void Post(Action work)
    {
        _work.Enqueue(work);
        // The event only wakes the pump, so one set can cover several enqueued items because the
        // inner loop drains them all.
        _workArrived.Set();
    }

    public void Dispose()
    {
        Post(() => _running = false);
        _thread.Join();
        _workArrived.Dispose();
    }

    private void PumpUntilStopped()
    {
        while (_running)
        {
            // Rechecking _running makes the pump stop right after the stop item, so anything
            // queued behind that item never runs.
            while (_running && _work.TryDequeue(out var work))
            {
                work();
            }

            if (!_running)
            {
                break;
            }

            Native.SleepUntilWorkOrMessages(_workArrived.SafeWaitHandle);
            Native.DispatchPendingMessages();
        }
    }

    [AntiCorruptionLayer]
    private static class Native
    {
        public static void SleepUntilWorkOrMessages(SafeWaitHandle workArrived)
        {
            TAssert.True(User32.MsgWaitForMultipleObjectsEx(
                    1, [(HANDLE)workArrived.DangerousGetHandle()], Kernel32.INFINITE,
                    User32.QS.QS_ALLINPUT, User32.MWMO.MWMO_INPUTAVAILABLE)
                !=
                (uint)Kernel32.WAIT_STATUS.WAIT_FAILED);
        }

        public static void DispatchPendingMessages()
        {
            while (User32.PeekMessage(out var message, HWND.NULL, 0, 0, User32.PM.PM_REMOVE))
            {
                User32.TranslateMessage(in message);
                User32.DispatchMessage(in message);
            }
        }
    }
}
