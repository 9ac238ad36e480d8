/*
 * Result of removing this machine's activation: Deactivated, which the gateway reports for both
 * 204 and 404, or PolarUnreachable with a reason.
 */
namespace Quaviren.Licensing.Polar;

public abstract class LicenseDeactivationOutcome
{
    private LicenseDeactivationOutcome() { }

    public sealed class Deactivated : LicenseDeactivationOutcome
    {
    }

    public sealed class PolarUnreachable : LicenseDeactivationOutcome
    {
        public PolarUnreachable(string reason) => Reason = reason;

        public string Reason { get; }
    }
}
