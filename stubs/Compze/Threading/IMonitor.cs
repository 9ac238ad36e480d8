// Stand-in for the Compze library's monitor (not served): written from this tree's calls.
namespace Compze.Threading;

/// <summary>
/// A lock that runs code while holding it. The lock is re-entrant: code already holding it on a thread
/// may call <see cref="Locked(Action)"/> again on the same thread.
/// </summary>
public interface IMonitor
{
    /// <summary>Creates a monitor guarding its own new lock.</summary>
    static IMonitor New() => new LockMonitor();

    /// <summary>Runs <paramref name="action"/> while holding the lock.</summary>
    void Locked(Action action);

    /// <summary>Runs <paramref name="func"/> while holding the lock and returns its result.</summary>
    T Locked<T>(Func<T> func);
}

internal sealed class LockMonitor : IMonitor
{
    private readonly Lock _lock = new();

    public void Locked(Action action)
    {
        using (_lock.EnterScope()) action();
    }

    public T Locked<T>(Func<T> func)
    {
        using (_lock.EnterScope()) return func();
    }
}
