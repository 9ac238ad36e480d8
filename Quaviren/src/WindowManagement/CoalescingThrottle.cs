using Quaviren.Core.Threading;

namespace Quaviren.WindowManagement;

// A leading-edge, non-stacking UI-thread throttle for interactive gestures (e.g. rebuild the
// snap overlay at most once per interval while Ctrl is held during a drag). The first call fires
// immediately (a drag that starts already-armed paints at once); further calls inside the
// interval are coalesced to the latest action and fired once when the interval elapses; a call
// after the interval becomes the new leading edge. Single-threaded — all access is on the UI
// thread.
internal sealed class CoalescingThrottle : IDisposable
{
    private readonly IUiThread _uiThread;
    private readonly IUiThreadTimer _interval;
    private readonly TimeSpan _intervalLength;
    private Action? _latestWhileWaiting;

    public CoalescingThrottle(IUiThread uiThread, TimeSpan interval)
    {
        _uiThread = uiThread;
        _intervalLength = interval;
        _interval = uiThread.NewTimer(OnIntervalElapsed);
    }

    public void Run(Action action)
    {
        // While the timer runs, the newest call replaces any earlier pending one, so only the last
        // is kept.
        if (_interval.IsRunning)
        {
            _latestWhileWaiting = action;
            return;
        }

        Fire(action);
        _interval.Start(_intervalLength);
    }

    // Runs the given action and halts: cancels any armed interval and any coalesced action.
    // Used when the caller needs the gesture's effect immediately (e.g. Ctrl release).
    public void Flush(Action action)
    {
        _interval.Stop();
        _latestWhileWaiting = null;
        Fire(action);
    }

    public void Cancel()
    {
        _interval.Stop();
        _latestWhileWaiting = null;
    }

    /// <summary>
    /// The timer repeats, so firing the coalesced action opens a new interval. It stops only after
    /// an interval that saw no calls.
    /// </summary>
    private void OnIntervalElapsed()
    {
        if (_latestWhileWaiting is not { } action)
        {
            _interval.Stop();
            return;
        }

        _latestWhileWaiting = null;
        Fire(action);
    }

    /// <summary>
    /// Actions are always posted, never run inline, so even Flush's action runs after the current
    /// handler returns.
    /// </summary>
    private void Fire(Action action) => _uiThread.Post(action);

    public void Dispose() => _interval.Stop();
}
