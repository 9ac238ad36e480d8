using System;
using Compze.Threading;
using JetBrains.Annotations;

namespace Quaviren.Foundation.SystemEX.ThreadingEX;

/// <summary>
/// Coalesces requests arriving faster than they can be serviced into the freshest one: Post any number of requests at any
/// rate, and exactly one value arrives at onBurstSettled for each uninterrupted latest-wins run. performOnePass runs once
/// per serviced request, always with the latest one; onBurstSettled receives the last request once no newer one is pending.
/// Framework-free and thread-agnostic: scheduleDrain decides which thread the drain runs on.
///
/// Invariants: at most one scheduled drain in flight (_draining); a Post arriving during a drain is serviced by that drain
/// rather than scheduling a second one.
/// </summary>
public sealed class LatestWinsCoalescingWorker<TRequest>
{
    [UsedImplicitly] private readonly IMonitor _lock = IMonitor.New();

    private readonly Action<Action> _scheduleDrain;
    private readonly Action<TRequest> _performOnePass;
    private readonly Action<TRequest> _onBurstSettled;

    private TRequest? _latest;
    private bool _requestPending;
    private bool _draining;

    public LatestWinsCoalescingWorker(
        Action<Action> scheduleDrain,
        Action<TRequest> performOnePass,
        Action<TRequest> onBurstSettled)
    {
        _scheduleDrain = scheduleDrain;
        _performOnePass = performOnePass;
        _onBurstSettled = onBurstSettled;
    }

    /// <summary>Overwrites any unserviced request with this one and ensures a drain is in flight.</summary>
    public void Post(TRequest request)
    {
        var schedule_drain = _lock.Locked(() =>
        {
            _latest = request;
            _requestPending = true;
            // A drain already running will pick up _latest at its next BurstHasSettled check, so
            // no second drain is scheduled.
            if (_draining)
            {
                return false;
            }

            _draining = true;
            return true;
        });
        if (schedule_drain)
        {
            // Scheduled outside the lock so a scheduler that runs the drain inline does not
            // execute passes while holding it.
            _scheduleDrain(DrainUntilSettled);
        }
    }

    private void DrainUntilSettled()
    {
        TRequest request;
        do
        {
            request = _lock.Locked(() =>
            {
                // Only reached after a Post set _requestPending, so _latest holds a posted request
                // here.
                var latest = _latest!;
                // Cleared so the drain does not keep the previous request alive between passes.
                _latest = default;
                _requestPending = false;
                return latest;
            });
            _performOnePass(request); // outside the lock, on the worker's thread—never nested into a caller's section
        } while (!BurstHasSettled());

        // Receives the request from the final pass; _draining is already false, so a Post from
        // within this callback starts a new drain.
        _onBurstSettled(request);
    }

    /// <returns>True if the burst settled (drain ends); false if a Post arrived during the pass—serve it before settling.</returns>
    private bool BurstHasSettled()
    {
        // Clearing _draining in the same locked section as the pending check means a racing Post
        // either is seen here or schedules its own drain.
        return _lock.Locked(() =>
        {
            if (_requestPending)
            {
                // serviced at DrainUntilSettled's top on the next iteration
                return false;
            }

            _draining = false;
            return true;
        });
    }
}

/// <summary>
/// Adapter for requests that carry no data: capture what a pass needs in performOnePass's closure, and let onBurstSettled
/// publish its result to a member the caller reads after.
/// </summary>
public sealed class LatestWinsCoalescingWorker
{
    private readonly LatestWinsCoalescingWorker<Signal> _worker;

    public LatestWinsCoalescingWorker(
        Action<Action> scheduleDrain,
        Action performOnePass,
        Action onBurstSettled)
    {
        _worker = new LatestWinsCoalescingWorker<Signal>(
            scheduleDrain,
            _ => performOnePass(),
            _ => onBurstSettled());
    }

    /// <summary>
    /// Every Signal is equal, so coalescing reduces to "run at least once more after the latest
    /// Post".
    /// </summary>
    public void Post() => _worker.Post(default);

    private readonly record struct Signal;
}
