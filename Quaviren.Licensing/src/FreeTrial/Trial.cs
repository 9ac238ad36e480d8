namespace Quaviren.Licensing.FreeTrial;

// The thirty-day clock from the install instant — pure date arithmetic: constructed with the
// persisted first-run instant and asked for the remaining days as of now. Where that instant
// comes from (the marker files' earliest recording), who asks, and what happens at zero are
// the gate's problem.
public sealed class Trial
{
    /// <summary>
    /// This matches OfflineGrace.Window only by value; the two are not linked.
    /// </summary>
    public static readonly TimeSpan Length = TimeSpan.FromDays(30);

    // The one case in which the clock's word beats the recorded one (spec, Flow): a first-run
    // instant further ahead of now than any honest clock skew is a forged marker, not a person,
    // and the honesty that drops it is the freshness that replaces it.
    private static readonly TimeSpan FutureStampTolerance = TimeSpan.FromDays(1);

    private readonly DateTime _firstRunUtc;

    public Trial(DateTime firstRunUtc)
    {
        _firstRunUtc = firstRunUtc;
    }

    public TrialStatus StatusAsOf(DateTime nowUtc)
    {
        // Up to one day ahead is treated as clock skew and counted as an active trial with more
        // than the full length left.
        if (_firstRunUtc > nowUtc + FutureStampTolerance)
        {
            return TrialStatus.FreshlyStartedFromAFutureStamp(Length);
        }

        var elapsed = nowUtc - _firstRunUtc;
        // At exactly thirty days elapsed the trial is still active, with zero remaining.
        return elapsed > Length ? TrialStatus.Expired : TrialStatus.Active(Length - elapsed);
    }
}
