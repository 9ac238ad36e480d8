/*
 * Lists what an activation attempt can come to; the gateway maps HTTP 200, 403, 404 and 429 (or a
 * transport failure) onto these four cases, and the private constructor closes the set.
 */
using Quaviren.Licensing.PaidLicense;

namespace Quaviren.Licensing.Polar;

public abstract class LicenseActivationOutcome
{
    private LicenseActivationOutcome() { }

    public sealed class Activated : LicenseActivationOutcome
    {
        public Activated(LicenseActivation activation) => Activation = activation;

        public LicenseActivation Activation { get; }
    }

    public sealed class ActivationLimitReached : LicenseActivationOutcome
    {
    }

    public sealed class LicenseKeyNotRecognized : LicenseActivationOutcome
    {
    }

    public sealed class PolarUnreachable : LicenseActivationOutcome
    {
        public PolarUnreachable(string reason) => Reason = reason;

        public string Reason { get; }
    }
}
