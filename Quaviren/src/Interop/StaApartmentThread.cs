/*
 * Runs work on one dedicated background thread in a single-threaded COM apartment that also pumps
 * window messages. Callers queue actions with Post, which returns at once, or Run, which blocks
 * until the action has run and rethrows its exception. The thread drains the queue, sleeps until
 * the work event is set or input arrives, then dispatches pending messages and loops. Dispose
 * queues a stop action and joins the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Quaviren.Foundation;
using Compze.Contracts;
using Vanara.PInvoke;

namespace Quaviren.Interop;

internal sealed class StaApartmentThread : IApartmentThread, IDisposable
{
    private readonly Thread _thread;
    private readonly ConcurrentQueue<Action> _work = new();
    private readonly AutoResetEvent _workArrived = new(initialState: false);
    private bool _running = true;

    public StaApartmentThread()
    {
        _thread = new Thread(PumpUntilStopped)
        {
            IsBackground = true,
            Name = "STA apartment",
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public T Run<T>(Func<T> work)
    {
        // The closure assigns result on the apartment thread; Run blocks until it has run, so the
        // value is set before it is returned.
        var result = default(T)!;
        Run(() => result = work());

        return result;
    }

    public void Run(Action work)
    {
        // A call made on the apartment thread itself runs inline; queueing it and blocking would
        // wait for work only this blocked thread could run.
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
            catch (Exception failure)
            {
                done.SetException(failure);
            }
        });

        // GetResult blocks the caller and rethrows the exception captured by SetException, not one
        // wrapped in an AggregateException.
        done.Task.GetAwaiter().GetResult();
    }

    public void Post(Action work)
    {
        _work.Enqueue(work);
        _workArrived.Set();
    }

    public void Dispose()
    {
        // The stop is queued as ordinary work, so actions posted before it still run; _running is
        // changed only on the pump thread.
        Post(() => _running = false);
        _thread.Join();
        _workArrived.Dispose();
    }

    private void PumpUntilStopped()
    {
        while (_running)
        {
            // Checking _running here means actions queued after the stop item are left unrun.
            while (_running && _work.TryDequeue(out var next))
            {
                next();
            }

            if (!_running)
            {
                return;
            }

            // The wait also ends for window input, so COM and window messages sent to this thread
            // are dispatched even while no work is queued.
            Native.SleepUntilWorkOrMessages(_workArrived.SafeWaitHandle);
            Native.DispatchPendingMessages();
        }
    }

    [AntiCorruptionLayer]
    private static class Native
    {
        public static void SleepUntilWorkOrMessages(Microsoft.Win32.SafeHandles.SafeWaitHandle workArrived)
        {
            var signaled = User32.MsgWaitForMultipleObjectsEx(1, [new HANDLE(workArrived.DangerousGetHandle())],
                Kernel32.INFINITE, User32.QS.QS_ALLINPUT, User32.MWMO.MWMO_INPUTAVAILABLE);
            TAssertions.True(PipeAssert._assert(signaled != unchecked((uint)Kernel32.WAIT_STATUS.WAIT_FAILED), "User32.MsgWaitForMultipleObjectsEx(1, [workArrived.DangerousGetHandle()], Kernel32.INFINITE,\r\n                                             User32.QS.QS_ALLINPUT, User32.MWMO.MWMO_INPUTAVAILABLE)\r\n          != (uint)Kernel32.WAIT_STATUS.WAIT_FAILED"));
        }

        public static void DispatchPendingMessages()
        {
            // PM_REMOVE takes each message off the queue, so the loop drains every pending message
            // before the thread goes back to work.
            while (User32.PeekMessage(out var message, HWND.NULL, 0, 0, User32.PM.PM_REMOVE))
            {
                User32.TranslateMessage(message);
                User32.DispatchMessage(message);
            }
        }
    }
}
