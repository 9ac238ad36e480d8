using System;
using System.Diagnostics;
using JetBrains.Annotations;

namespace Quaviren.Foundation.Caching;

/// <summary>
/// A manual staleness clock for an in-memory cache: compute a value with the help of this and guard its recomputation by
/// calling RefreshIfStale on each access.
/// </summary>
public sealed class CacheExpirationHelper(TimeSpan stalenessLimit)
{
    /// <summary>Captured at construction, so every elapsed reading below is a measured duration, never an absolute timestamp's arithmetic.</summary>
    private readonly Stopwatch _sinceStart = Stopwatch.StartNew();

    [UsedImplicitly] private TimeSpan? _refreshedAt;
    /// <summary>
    /// Age equal to the limit still counts as fresh; a null timestamp is always stale.
    /// </summary>
    private bool IsFresh => _refreshedAt is { } refreshedAt && _sinceStart.Elapsed - refreshedAt <= stalenessLimit;

    /// <summary>
    /// Forces the next RefreshIfStale to recompute regardless of age.
    /// </summary>
    public void MarkExpired() => _refreshedAt = null;

    private void MarkRefreshed() => _refreshedAt = _sinceStart.Elapsed;

    /// <summary>Invokes refresh and marks it refreshed, only when the cached value is stale or was never computed.</summary>
    public void RefreshIfStale(Action refresh)
    {
        if (IsFresh)
        {
            return;
        }

        // If refresh throws, the timestamp is left unchanged, so the next access retries.
        refresh();
        MarkRefreshed();
    }
}
