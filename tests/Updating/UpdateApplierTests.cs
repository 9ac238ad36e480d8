using System.IO.Compression;

namespace Quaviren.Tests.Updating;

public class UpdateApplierTests
{
    [Fact]
    public void With_nothing_staged_it_exits_0()
    {
        using var installation = new InstalledComponent();
        installation.PointCurrentAt("1.0.0");

        var (exitCode, output) = installation.Run("Quaviren.UpdateApplier", installation.ProgramsFolder("1.0.0"));

        Assert.True(exitCode == 0, output);
        Assert.Contains("no pending update", installation.UpdateLogText);
    }

    [Fact]
    public void A_staged_package_is_extracted_beside_the_installed_versions_and_refused_when_its_catalog_does_not_verify()
    {
        using var installation = new InstalledComponent();
        installation.PointCurrentAt("1.0.0");
        Directory.CreateDirectory(installation.UpdateFolder);
        using (var package = ZipFile.Open(Path.Combine(installation.UpdateFolder, "package.zip"), ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(package.CreateEntry("Supervisor/Quaviren.Supervisor").Open())) writer.Write("app");
            using (var writer = new StreamWriter(package.CreateEntry("Quaviren.cat").Open())) writer.Write("not a signed catalog");
        }
        File.WriteAllText(Path.Combine(installation.UpdateFolder, "pending.json"), """{ "Version": "2.0.0" }""");

        var (exitCode, output) = installation.Run("Quaviren.UpdateApplier", installation.ProgramsFolder("1.0.0"));

        Assert.True(exitCode == 2, output);
        Assert.Contains("REFUSED v2.0.0: ", installation.UpdateLogText);
        Assert.False(Directory.Exists(Path.Combine(installation.Root, "app", "2.0.0")));
        Assert.Equal(Path.Combine(installation.Root, "app", "1.0.0"), Directory.ResolveLinkTarget(Path.Combine(installation.Root, "current"), false)!.FullName);
        Assert.True(File.Exists(Path.Combine(installation.UpdateFolder, "pending.json")));
    }
}
