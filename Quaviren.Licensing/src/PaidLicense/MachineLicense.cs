using Quaviren.Licensing.Polar;

namespace Quaviren.Licensing.PaidLicense;

// The Quaviren RC's paid-license rule for the shared feature loop, backed by the real Polar
// adapter and the Trust Evidence store (ADR-0006: once activated, remotely de-authorized
// dimension; ADR-0008 OD-6: honors its own deactivate).
public sealed class MachineLicense
{
    private readonly LicenseStore _store;
    private readonly PolarLicenseGateway _gateway;
    private readonly MachineBinding _binding;

    private MachineLicense(LicenseStore store, PolarLicenseGateway gateway, MachineBinding binding)
    {
        _store = store;
        _gateway = gateway;
        _binding = binding;
    }

    /// <summary>
    /// Production wiring: it always uses the ProgramData store, and the binding is fixed for the
    /// instance's lifetime.
    /// </summary>
    public static MachineLicense On(MachineIdentity.MachineGuid machine, PolarLicenseGateway gateway)
    {
        return new MachineLicense(LicenseStore.AtTheStandardLocation(), gateway, MachineBinding.For(machine));
    }

    internal static MachineLicense BackedBy(LicenseStore store, PolarLicenseGateway gateway, MachineBinding binding)
    {
        return new MachineLicense(store, gateway, binding);
    }

    // The check the shared loop runs between Tasks: where the License stands today. A
    // successful validation is the proof the User still holds it, and re-anchors the grace from
    // that moment (ADR-0006); a recorded refusal overrides a still-fresh grace window at once.
    public Task<LicenseStanding> CurrentStandingAsOf(DateTime nowUtc)
    {
        return StandingAsOf(nowUtc, anchorGraceOnSuccess: true);
    }

    internal Task<LicenseStanding> PeekStandingAsOf(DateTime nowUtc)
    {
        return StandingAsOf(nowUtc, anchorGraceOnSuccess: false);
    }

    private async Task<LicenseStanding> StandingAsOf(DateTime nowUtc, bool anchorGraceOnSuccess)
    {
        // With no stored activation there is nothing to validate, so Polar is never called.
        var stored = _store.Load();
        if (stored is null)
        {
            return new LicenseStanding.NotActivatedOnThisMachine();
        }

        var outcome = await _gateway.ValidateAsync(stored.Activation, _binding);
        switch (outcome)
        {
            case LicenseValidationOutcome.LicenseValid valid:
                // A peek must not move the anchor; otherwise merely looking would extend the
                // offline grace.
                if (anchorGraceOnSuccess)
                {
                    _store.Save(new StoredLicense(stored.Activation, nowUtc));
                }

                return new LicenseStanding.Licensed(true, valid.ExpiresAtUtc);
            case LicenseValidationOutcome.LicenseNoLongerValid invalid:
                // A refusal never falls back to the grace window, however recent the last
                // confirmation.
                return new LicenseStanding.LicenseRefused(invalid.Reason, invalid.PolarMessage);
            case LicenseValidationOutcome.PolarUnreachable:
            {
                // Grace is measured from the last successful anchored validation or activation,
                // not from the last attempt. Unreachable checks never move it.
                var grace = new OfflineGrace(stored.LastConfirmedUtc);
                return grace.CoversAsOf(nowUtc)
                    ? new LicenseStanding.Licensed(false, null)
                    : new LicenseStanding.LicenseUnconfirmed(stored.LastConfirmedUtc);
            }
            default:
                // A new outcome type must be handled here. It surfaces as an exception rather than
                // being guessed at as licensed.
                throw new InvalidOperationException($"Unhandled validation outcome: {outcome.GetType().Name}.");
        }
    }

    // Turns this machine's feature on (Polar Activation), then records the activation and a
    // fresh grace anchor.
    public async Task<LicenseActivationOutcome> ActivateAsync(LicenseKey key, DateTime nowUtc)
    {
        var outcome = await _gateway.ActivateAsync(key, _binding);
        // Only a successful activation is persisted. Any other outcome leaves an existing store
        // untouched.
        if (outcome is LicenseActivationOutcome.Activated activated)
        {
            _store.Save(new StoredLicense(activated.Activation, nowUtc));
        }

        return outcome;
    }

    // The honest release (ADR-0008 OD-6): a Deactivation against the one machine's
    // Activation frees its per-license Seat. The outcome speaks.
    public async Task<LicenseDeactivationOutcome> DeactivateAsync()
    {
        var stored = _store.Load();
        if (stored is null)
        {
            // With no local activation there is no seat to free here, so this reports success
            // without contacting Polar.
            return new LicenseDeactivationOutcome.Deactivated();
        }

        var outcome = await _gateway.DeactivateAsync(stored.Activation);
        if (outcome is LicenseDeactivationOutcome.Deactivated)
        {
            // The local record is kept unless Polar confirms the release, so a failed deactivation
            // can be retried.
            _store.Clear();
        }

        return outcome;
    }
}
