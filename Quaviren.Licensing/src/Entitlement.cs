/*
 * Represents the run decision as exactly one of three cases: licensed, on trial with time
 * remaining, or blocked, where Blocked carries both the license standing and the trial status.
 */
using Quaviren.Licensing.FreeTrial;
using Quaviren.Licensing.PaidLicense;

namespace Quaviren.Licensing;

public abstract class Entitlement
{
    /// <summary>
    /// Private, so only the nested classes can derive, and callers can match on a closed set of
    /// cases.
    /// </summary>
    private Entitlement() { }

    public sealed class MayRunLicensed : Entitlement
    {
        public MayRunLicensed(LicenseStanding.Licensed license) => License = license;

        public LicenseStanding.Licensed License { get; }
    }

    public sealed class MayRunOnTrial : Entitlement
    {
        public MayRunOnTrial(TimeSpan trialRemaining) => TrialRemaining = trialRemaining;

        public TimeSpan TrialRemaining { get; }
    }

    public sealed class Blocked : Entitlement
    {
        public Blocked(LicenseStanding licenseStanding, TrialStatus trialStatus)
        {
            LicenseStanding = licenseStanding;
            TrialStatus = trialStatus;
        }

        public LicenseStanding LicenseStanding { get; }

        public TrialStatus TrialStatus { get; }
    }
}
