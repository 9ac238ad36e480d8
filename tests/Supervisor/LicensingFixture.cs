using Quaviren.Licensing.FreeTrial;
using Quaviren.Licensing.MachineIdentity;
using Quaviren.Licensing.PaidLicense;
using Quaviren.Licensing.Polar;

namespace Quaviren.Tests.Supervisor;

/// <summary>
/// A machine's licence and trial state in a temporary folder, reached through the licensing code's own seams,
/// with a licence server that never grants.
/// </summary>
internal sealed class LicensingFixture : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("quaviren-supervisor-licensing-").FullName;
    private readonly MachineGuid _machine = MachineGuid.Of("3f2504e0-4f89-11d3-9a0c-0305e82c3301");

    public LicensingFixture(HttpClient licenceServer) =>
        Gateway = PolarLicenseGateway.BackedBy(licenceServer, PolarEnvironment.Active, []);

    public PolarLicenseGateway Gateway { get; }

    public MachineLicense License => MachineLicense.BackedBy(LicenseStore.At(LicenceFile), Gateway, MachineBinding.For(_machine));

    public MachineTrial Trial => MachineTrial.BackedBy(TrialMarkers.At([Path.Combine(_folder, "marker")]));

    public string LicenceFile => Path.Combine(_folder, "license.json");

    /// <summary>The trial began <paramref name="daysAgo"/> days ago.</summary>
    public LicensingFixture TrialStarted(int daysAgo)
    {
        File.WriteAllText(Path.Combine(_folder, "marker"), DateTime.UtcNow.AddDays(-daysAgo).Ticks.ToString());
        return this;
    }

    /// <summary>A licence was activated on this machine and last confirmed an hour ago.</summary>
    public LicensingFixture LicenceActivated()
    {
        LicenseStore.At(LicenceFile).Save(new StoredLicense(
            new LicenseActivation(LicenseKey.From("QUAVIREN-TEST-KEY"), Guid.NewGuid()), DateTime.UtcNow.AddHours(-1)));
        return this;
    }

    public void Dispose()
    {
        Gateway.Dispose();
        Directory.Delete(_folder, recursive: true);
    }
}
