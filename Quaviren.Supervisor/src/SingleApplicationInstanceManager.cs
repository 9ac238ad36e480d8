using Compze.Internals.Logging;
using Quaviren.Diagnostics;

namespace Quaviren.Supervisor;

/// <summary>
/// Ensures only one instance of the application runs: a newer instance takes over by asking any
/// previous one to exit and waiting for it to let go of ownership.
/// </summary>
public sealed class SingleApplicationInstanceManager : IDisposable
{
    private const string MutexName = @"Local\Quaviren.Instance";
    private const string ShutdownEventName = @"Local\Quaviren.Shutdown";

    private static readonly ILogger Log = CompzeLogger.For<SingleApplicationInstanceManager>();

    /// <summary>
    /// How long a newer instance waits for <see cref="MutexName"/> to become free after
    /// asking the previous one to exit, before concluding it never will.
    /// </summary>
    private static readonly TimeSpan HandoffTimeout = TimeSpan.FromSeconds(10);

    private readonly Mutex _ownership = new(false, MutexName);
    private readonly EventWaitHandle _shutdownRequest = new(false, EventResetMode.AutoReset, ShutdownEventName);

    private RegisteredWaitHandle _shutdownWatch;
    private bool _owned;

    /// <summary>
    /// Establishes this instance as the single running instance of the application, first
    /// asking any existing instance to exit and waiting for it to let go if one is running.
    /// <paramref name="onShutdownRequested"/> is invoked when a newer instance signals this
    /// one to exit, so the caller can respond on whichever thread it chooses.
    /// </summary>
    /// <exception cref="TimeoutException">
    /// A previous instance existed but did not release ownership in time.
    /// </exception>
    public void TakeOver(Action onShutdownRequested)
    {
        // A zero wait probes for ownership without blocking, so the shutdown request is only
        // raised when another instance holds the mutex.
        if (TryAcquire(TimeSpan.Zero))
            Log.Info("No previous instance was running; took ownership immediately.");
        else
        {
            Log.Info($"A previous instance is running; requesting it to exit and waiting up to {HandoffTimeout.TotalSeconds:0}s for the handover.");

            // The event is auto-reset, so one waiting watcher consumes the signal; an earlier
            // instance that is not watching leaves it set, which the Reset below clears.
            _shutdownRequest.Set();

            TimingMark handoverStartedAt = TimingMark.Now;

            if (!TryAcquire(HandoffTimeout))
            {
                Log.Warning($"The previous instance did not release ownership within {HandoffTimeout.TotalSeconds:0}s; aborting takeover.");
                throw new TimeoutException(
                    $"A previous Quaviren instance did not release ownership within {HandoffTimeout.TotalSeconds:0}s of being asked to exit.");
            }

            Log.Info($"Took over from the previous instance after {handoverStartedAt.Elapsed.TotalMilliseconds:F0}ms.");
        }

        _owned = true;

        // Clears any signal left over from this instance's own takeover request so the watch below
        // does not fire on itself at once.
        _shutdownRequest.Reset();
        // Fires at most once; an instance only ever needs to be told to exit a single time.
        _shutdownWatch = ThreadPool.RegisterWaitForSingleObject(
            _shutdownRequest,
            (_, _) => onShutdownRequested(),
            null,
            Timeout.Infinite,
            executeOnlyOnce: true);
    }

    private bool TryAcquire(TimeSpan timeout)
    {
        try
        {
            return _ownership.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // A holder that exited without releasing still hands ownership over, so an abandoned
            // mutex counts as acquired.
            return true;
        }
    }

    public void Dispose()
    {
        // Unregistered first so the callback cannot fire against handles being disposed below.
        _shutdownWatch?.Unregister(null);

        // ReleaseMutex throws unless the calling thread owns the mutex, so Dispose must run on the
        // thread that called TakeOver, and only after ownership was taken.
        if (_owned)
        {
            Log.Debug("Releasing single-instance ownership for any newer instance waiting to take over.");
            _ownership.ReleaseMutex();
        }

        _ownership.Dispose();
        _shutdownRequest.Dispose();
    }
}
