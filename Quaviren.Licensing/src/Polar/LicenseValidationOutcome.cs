/*
 * Result of re-checking an activation with Polar: still valid with an optional expiry and machine
 * limit, no longer valid with a reason and message, or unreachable. The gateway yields
 * LicenseNoLongerValid both for a 404 and for a 200 whose status is revoked or disabled.
 */
namespace Quaviren.Licensing.Polar;

public abstract class LicenseValidationOutcome
{
    private LicenseValidationOutcome() { }

    public sealed class LicenseValid : LicenseValidationOutcome
    {
        public LicenseValid(DateTime? expiresAtUtc, int? machineLimit)
        {
            ExpiresAtUtc = expiresAtUtc;
            MachineLimit = machineLimit;
        }

        public DateTime? ExpiresAtUtc { get; }

        /// <summary>Polar's <c>limit_activations</c> for the key; null when unlimited.</summary>
        public int? MachineLimit { get; }
    }

    public sealed class LicenseNoLongerValid : LicenseValidationOutcome
    {
        public LicenseNoLongerValid(LicenseInvalidReason reason, string polarMessage)
        {
            Reason = reason;
            PolarMessage = polarMessage;
        }

        public LicenseInvalidReason Reason { get; }

        public string PolarMessage { get; }
    }

    public sealed class PolarUnreachable : LicenseValidationOutcome
    {
        public PolarUnreachable(string reason) => Reason = reason;

        public string Reason { get; }
    }
}
