using Quaviren.Licensing.MachineIdentity;

namespace Quaviren.Licensing.FreeTrial;

// The Quaviren RC's free-trial rule for the shared feature loop, backed by the real marker
// locations (ADR-0006, the same carry-it-forward posture as the install timer).
public sealed class MachineTrial
{
    private readonly TrialMarkers _markers;

    private MachineTrial(TrialMarkers markers)
    {
        _markers = markers;
    }

    public static MachineTrial On(MachineGuid machine)
    {
        return new MachineTrial(TrialMarkers.AtTheStandardLocationsFor(machine));
    }

    internal static MachineTrial BackedBy(TrialMarkers markers)
    {
        return new MachineTrial(markers);
    }

    public TrialStatus StatusAsOf(DateTime nowUtc)
    {
        // The earliest marker wins. Rewinding one marker later can only shorten the trial, never
        // lengthen it.
        var earliest = _markers.EarliestRecordedFirstRun();
        if (earliest is null)
        {
            // No marker records a first run here, so this is its first run.
            return StartingNow(nowUtc);
        }

        var status = new Trial(earliest.Value).StatusAsOf(nowUtc);
        var isFreshStart = status.FirstRunStampIsInTheFuture;
        // A future stamp is overwritten with now at every location, so the forged value disappears
        // after this run.
        return isFreshStart ? StartingNow(nowUtc) : Carrying(status, earliest.Value);
    }

    // The check the shared loop runs between Tasks (ADR-0008 OD-4): the same answer the gate
    // would give, recording nothing — no fresh start, no backfill. A clock that jumped past
    // the trial while the app was shut reads as expired here exactly as it does at the gate.
    internal TrialStatus PeekStatusAsOf(DateTime nowUtc)
    {
        // When no marker exists, this reports a full fresh trial without writing one.
        var earliest = _markers.EarliestRecordedFirstRun() ?? nowUtc;
        return new Trial(earliest).StatusAsOf(nowUtc);
    }

    private TrialStatus StartingNow(DateTime nowUtc)
    {
        _markers.RecordFirstRunEverywhere(nowUtc);
        return new Trial(nowUtc).StatusAsOf(nowUtc);
    }

    private TrialStatus Carrying(TrialStatus status, DateTime earliestUtc)
    {
        // Keep every marker location in step with the consolidated record the trial is
        // carried forward with.
        _markers.RecordFirstRunEverywhere(earliestUtc);
        return status;
    }
}
