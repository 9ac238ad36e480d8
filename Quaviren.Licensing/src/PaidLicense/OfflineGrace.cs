namespace Quaviren.Licensing.PaidLicense;

// The bounded offline grace (ADR-0006, "a bounded offline grace: a validation that cannot be
// reached does not end the feature before the grace window"). Pure date arithmetic — constructed
// with the moment the User's right to the feature was last confirmed, and asked one question:
// does that still cover the current moment?
public sealed class OfflineGrace
{
    // The release default for this app's bounded offline grace.
    public static readonly TimeSpan Window = TimeSpan.FromDays(30);

    private readonly DateTime _lastConfirmedUtc;

    public OfflineGrace(DateTime lastConfirmedUtc)
    {
        _lastConfirmedUtc = lastConfirmedUtc;
    }

    public bool CoversAsOf(DateTime nowUtc)
    {
        // The bound is inclusive. For example, confirmed at noon on day 0 still covers exactly
        // noon on day 30, but not one tick later. A clock set behind the anchor gives a negative
        // span, and that always covers.
        return nowUtc - _lastConfirmedUtc <= Window;
    }
}
