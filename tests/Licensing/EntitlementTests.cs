using Quaviren.Licensing;
using Quaviren.Licensing.FreeTrial;
using Quaviren.Licensing.MachineIdentity;
using Quaviren.Licensing.PaidLicense;
using Quaviren.Licensing.Polar;

namespace Quaviren.Tests.Licensing;

/// <summary>
/// The licence-then-trial evaluation the supervisor's gate runs, on markers and a licence store
/// in a temporary folder, with a machine identity given through the code's own seam.
/// </summary>
public sealed class EntitlementTests : IDisposable
{
    private static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _folder = Directory.CreateTempSubdirectory("quaviren-licensing-").FullName;
    private readonly MachineGuid _machine = MachineGuid.Of("3f2504e0-4f89-11d3-9a0c-0305e82c3301");

    private string[] MarkerFiles => [Path.Combine(_folder, "a", "marker"), Path.Combine(_folder, "b", "marker"), Path.Combine(_folder, "c", "marker")];

    private string LicenceFile => Path.Combine(_folder, "license.json");

    private Task<Entitlement> Evaluate(HttpClient licenceServer, DateTime nowUtc) =>
        new EntitlementEvaluator(
                MachineTrial.BackedBy(TrialMarkers.At(MarkerFiles)),
                MachineLicense.BackedBy(LicenseStore.At(LicenceFile), PolarLicenseGateway.BackedBy(licenceServer, PolarEnvironment.Active, []), MachineBinding.For(_machine)))
            .EvaluateAsOf(nowUtc);

    private void MarkFirstRun(string file, DateTime firstRunUtc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, firstRunUtc.Ticks.ToString());
    }

    private void StoreLicence(DateTime lastConfirmedUtc) =>
        LicenseStore.At(LicenceFile).Save(new StoredLicense(new LicenseActivation(LicenseKey.From("QUAVIREN-TEST-KEY"), Guid.NewGuid()), lastConfirmedUtc));

    [Fact]
    public async Task A_first_run_without_licence_or_marker_starts_a_30_day_trial_recorded_in_every_marker()
    {
        var entitlement = await Evaluate(LicenceServers.Refusing(), Now);

        Assert.Equal(TimeSpan.FromDays(30), Assert.IsType<Entitlement.MayRunOnTrial>(entitlement).TrialRemaining);
        Assert.All(MarkerFiles, file => Assert.Equal(Now.Ticks.ToString(), File.ReadAllText(file).Trim()));
    }

    [Fact]
    public async Task The_earliest_marker_wins_and_a_trial_past_30_days_is_blocked()
    {
        MarkFirstRun(MarkerFiles[0], Now.AddDays(-10));
        MarkFirstRun(MarkerFiles[1], Now.AddDays(-31));

        var blocked = Assert.IsType<Entitlement.Blocked>(await Evaluate(LicenceServers.Refusing(), Now));

        Assert.False(blocked.TrialStatus.IsActive);
        Assert.IsType<LicenseStanding.NotActivatedOnThisMachine>(blocked.LicenseStanding);
        Assert.Equal(TimeSpan.FromDays(1), Assert.IsType<Entitlement.MayRunOnTrial>(await Evaluate(LicenceServers.Refusing(), Now.AddDays(-2))).TrialRemaining);
    }

    [Fact]
    public async Task A_marker_more_than_a_day_in_the_future_is_taken_as_forged_and_the_trial_starts_afresh()
    {
        MarkFirstRun(MarkerFiles[0], Now.AddDays(20));

        Assert.Equal(TimeSpan.FromDays(30), Assert.IsType<Entitlement.MayRunOnTrial>(await Evaluate(LicenceServers.Refusing(), Now)).TrialRemaining);
        Assert.Equal(TimeSpan.FromDays(29), Assert.IsType<Entitlement.MayRunOnTrial>(await Evaluate(LicenceServers.Refusing(), Now.AddDays(1))).TrialRemaining);
    }

    [Fact]
    public async Task A_stored_licence_whose_server_cannot_be_reached_runs_only_within_the_30_day_offline_grace()
    {
        MarkFirstRun(MarkerFiles[0], Now.AddDays(-90));
        StoreLicence(lastConfirmedUtc: Now.AddDays(-30));

        var licensed = Assert.IsType<Entitlement.MayRunLicensed>(await Evaluate(LicenceServers.Unreachable(), Now));
        Assert.False(licensed.License.ConfirmedOnline);

        var blocked = Assert.IsType<Entitlement.Blocked>(await Evaluate(LicenceServers.Unreachable(), Now.AddSeconds(1)));
        Assert.IsType<LicenseStanding.LicenseUnconfirmed>(blocked.LicenseStanding);
    }

    [Fact]
    public async Task A_refused_validation_blocks_however_recently_the_licence_was_confirmed()
    {
        MarkFirstRun(MarkerFiles[0], Now.AddDays(-90));
        StoreLicence(lastConfirmedUtc: Now.AddHours(-1));

        var blocked = Assert.IsType<Entitlement.Blocked>(await Evaluate(LicenceServers.Refusing(), Now));

        Assert.IsType<LicenseStanding.LicenseRefused>(blocked.LicenseStanding);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
