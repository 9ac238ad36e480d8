/*
 * Decides the run entitlement at a given instant by asking the machine license for its standing
 * first, and consulting the trial only when no paid license holds.
 */
using Quaviren.Licensing.FreeTrial;
using Quaviren.Licensing.PaidLicense;

namespace Quaviren.Licensing;

public sealed class EntitlementEvaluator
{
    private readonly MachineTrial _trial;
    private readonly MachineLicense _license;

    public EntitlementEvaluator(MachineTrial trial, MachineLicense license)
    {
        _trial = trial;
        _license = license;
    }

    public async Task<Entitlement> EvaluateAsOf(DateTime nowUtc) =>
        Combine(await _license.CurrentStandingAsOf(nowUtc), () => _trial.StatusAsOf(nowUtc));

    internal static Entitlement Combine(LicenseStanding standing, Func<TrialStatus> evaluateTrial)
    {
        if (standing is LicenseStanding.Licensed licensed)
            return new Entitlement.MayRunLicensed(licensed);

        // Reached for every standing other than Licensed; the trial is evaluated here through the
        // delegate, so a licensed run never calls the trial at all.
        var trialStatus = evaluateTrial();
        return trialStatus.IsActive
            ? new Entitlement.MayRunOnTrial(trialStatus.Remaining)
            : new Entitlement.Blocked(standing, trialStatus);
    }
}
