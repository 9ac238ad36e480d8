namespace Quaviren.Licensing.FreeTrial;

/// <summary>The spoken status of a Trial — active with the days left, or expired.</summary>
public sealed class TrialStatus
{
    private TrialStatus(bool isActive, TimeSpan remaining, bool firstRunStampIsInTheFuture)
    {
        IsActive = isActive;
        Remaining = remaining;
        FirstRunStampIsInTheFuture = firstRunStampIsInTheFuture;
    }

    /// <summary>
    /// True both for an active trial and for a fresh start from a future stamp.
    /// </summary>
    public bool IsActive { get; }

    // Zero when expired.
    public TimeSpan Remaining { get; }

    // True exactly when the earliest recorded first-run instant is further ahead of the clock
    // than any honest clock skew — a forged marker the honesty drops for a fresh start, not a
    // person (the spec's freshness rule). The gate reads it to start the trial at this instant
    // rather than treat a person who truly clocks ahead as already expired.
    public bool FirstRunStampIsInTheFuture { get; }

    internal static TrialStatus Active(TimeSpan remaining)
    {
        return new TrialStatus(true, remaining, false);
    }

    internal static TrialStatus FreshlyStartedFromAFutureStamp(TimeSpan fullLength)
    {
        return new TrialStatus(true, fullLength, true);
    }

    internal static TrialStatus Expired { get; } = new(false, TimeSpan.Zero, false);
}
