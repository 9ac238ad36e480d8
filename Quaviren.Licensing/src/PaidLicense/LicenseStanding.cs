/*
 * Describes where this machine's paid license stands as one of four cases: licensed, never
 * activated here, refused with a reason and Polar's message, or unconfirmed since a recorded time.
 * The private constructor keeps those nested classes as the only subtypes.
 */
using Quaviren.Licensing.Polar;

namespace Quaviren.Licensing.PaidLicense;

public abstract class LicenseStanding
{
    private LicenseStanding() { }

    public sealed class Licensed : LicenseStanding
    {
        public Licensed(bool confirmedOnline, DateTime? expiresAtUtc)
        {
            ConfirmedOnline = confirmedOnline;
            ExpiresAtUtc = expiresAtUtc;
        }

        public bool ConfirmedOnline { get; }

        public DateTime? ExpiresAtUtc { get; }
    }

    public sealed class NotActivatedOnThisMachine : LicenseStanding
    {
    }

    public sealed class LicenseRefused : LicenseStanding
    {
        public LicenseRefused(LicenseInvalidReason reason, string polarMessage)
        {
            Reason = reason;
            PolarMessage = polarMessage;
        }

        public LicenseInvalidReason Reason { get; }

        public string PolarMessage { get; }
    }

    public sealed class LicenseUnconfirmed : LicenseStanding
    {
        public LicenseUnconfirmed(DateTime lastConfirmedUtc) => LastConfirmedUtc = lastConfirmedUtc;

        public DateTime LastConfirmedUtc { get; }
    }
}
