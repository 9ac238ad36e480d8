namespace Quaviren.Licensing.Polar;

// Why Polar refused a key (ADR-0006, "an explicit refusal from Polar... a refused or disabled
// key ends the session in degraded mode"): Polar answered, and its answer is that this key must
// not work — which is different in kind from the remote validation being unreachable, and is
// never silently carried forward on the strength of a remembered earlier success.
public enum LicenseInvalidReason
{
    /// <summary>
    /// Every member means Polar answered, so none of them may be covered by the offline grace.
    /// </summary>
    Revoked,
    Disabled,
    RejectedByPolar,
}
