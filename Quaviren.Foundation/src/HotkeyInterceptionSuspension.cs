namespace Quaviren.Foundation;

/// <summary>
/// Lets the supervisor's settings editor capture a key chord that the worker would otherwise take as one of its
/// global hotkeys: while any suspension is held, the worker is told to leave its hotkeys alone. Nested holds are
/// counted, so the worker hears one <see cref="WorkerRequestChannel.HotkeyInterceptionSuspended"/> when the first
/// begins and one <see cref="WorkerRequestChannel.HotkeyInterceptionResumed"/> when the last ends.
/// </summary>
public sealed class HotkeyInterceptionSuspension
{
    private readonly WorkerRequestSender _worker;
    private readonly Lock _gate = new();
    private int _held;

    public HotkeyInterceptionSuspension() : this(new WorkerRequestSender())
    {
    }

    internal HotkeyInterceptionSuspension(WorkerRequestSender worker) => _worker = worker;

    /// <summary>Suspends the worker's hotkey interception until the result is disposed (disposing twice ends
    /// the hold once).</summary>
    public IDisposable Suspend()
    {
        lock (_gate)
        {
            if (++_held == 1)
            {
                _worker.Post(WorkerRequestChannel.HotkeyInterceptionSuspended);
            }
        }
        return new Hold(this);
    }

    private void Release()
    {
        lock (_gate)
        {
            if (--_held == 0)
            {
                _worker.Post(WorkerRequestChannel.HotkeyInterceptionResumed);
            }
        }
    }

    private sealed class Hold(HotkeyInterceptionSuspension suspension) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                suspension.Release();
            }
        }
    }
}
