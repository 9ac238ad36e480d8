using System.Text.Json;
using Quaviren.Updating;

namespace Quaviren.Tests.Updating;

public class UpdatingRulesTests
{
    [Fact]
    public void Versions_parse_and_order_by_number_not_text()
    {
        Assert.True(new QuavirenVersion("1.10") > new QuavirenVersion("1.9"));
        Assert.True(new QuavirenVersion("1.2") < new QuavirenVersion("1.2.0"));
        Assert.Null(QuavirenVersion.IfValid("1.x"));
        Assert.ThrowsAny<ArgumentException>(() => new QuavirenVersion("2"));
        Assert.Equal("\"1.2.0\"", JsonSerializer.Serialize(new QuavirenVersion("1.2.0")));
    }

    [Fact]
    public void The_staging_area_reads_back_what_it_staged_and_nothing_once_cleared()
    {
        using var userData = new UserDataFolder();
        var area = new StagedUpdateArea();
        Assert.Null(area.Pending);

        var zip = Path.Combine(userData.Path, "incoming.zip");
        File.WriteAllText(zip, "package");
        area.StagePackage(new QuavirenVersion("3.1.0"), zip);

        Assert.Equal("3.1.0", new StagedUpdateArea().Pending!.Version.Text);
        Assert.Equal("package", File.ReadAllText(area.PackagePath));
        area.ClearPending();
        Assert.Null(area.Pending);
        Assert.False(File.Exists(area.PackagePath));
    }

    [Fact]
    public void A_malformed_staging_marker_throws_instead_of_reading_as_nothing_pending()
    {
        using var userData = new UserDataFolder();
        var marker = Path.Combine(userData.Path, "Quaviren", "Update", "pending.json");
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        File.WriteAllText(marker, """{ "Version": "not a version" }""");

        Assert.ThrowsAny<Exception>(() => new StagedUpdateArea().Pending);
    }

    [Fact]
    public void Pruning_keeps_only_folders_named_as_a_kept_version_ignoring_case()
    {
        Assert.True(UpdateApplier.Program.IsVersion("1.2.0", "1.2.0"));
        Assert.True(UpdateApplier.Program.IsVersion("RC1", "rc1"));
        Assert.False(UpdateApplier.Program.IsVersion("1.2.0", "1.2"));
        Assert.False(UpdateApplier.Program.IsVersion("1.2.0", null));
    }

    [Fact]
    public void The_update_log_appends_lines_tagged_with_a_padded_source()
    {
        using var userData = new UserDataFolder();
        new UpdateLog("applier").Write("first");
        new UpdateLog("launcher").Write("second");

        var lines = File.ReadAllLines(Path.Combine(userData.Path, "Quaviren", "logs", "update.log"));
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("] applier   first", lines[0]);
        Assert.EndsWith("] launcher  second", lines[1]);
        Assert.True(DateTime.TryParse(lines[0][1..lines[0].IndexOf(']')], out _));
    }

    [Fact]
    public void An_applied_update_is_told_once()
    {
        using var userData = new UserDataFolder();
        var notice = new AppliedUpdateNotice();
        Assert.Null(notice.TakeRecordedVersion());

        notice.Record(new QuavirenVersion("2.0.0"));

        Assert.Equal("2.0.0", new AppliedUpdateNotice().TakeRecordedVersion()!.Text);
        Assert.Null(notice.TakeRecordedVersion());
    }
}
