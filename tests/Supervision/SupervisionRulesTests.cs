using System.Diagnostics;
using Quaviren.Events;
using Quaviren.Foundation.COM;
using Quaviren.Settings;
using Quaviren.Settings.Desktops;
using Quaviren.Supervisor.Supervision;
using Quaviren.Updating;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.VirtualDesktops;
using Vanara.Windows.Host;
using SupervisorDomain = Quaviren.Supervisor.Supervision.Supervisor;

namespace Quaviren.Tests.Supervision;

/// <summary>
/// The supervisor's rules: how a worker's exit reads, how many crashes it takes before failed mode, what grid is
/// imposed on Windows, and which version on the update feed gets staged.
/// </summary>
public sealed class SupervisionRulesTests
{
    private static readonly VirtualDesktopCapabilities Windows11 = new(22631);

    [Fact]
    public void Exit_code_0_asks_not_to_be_relaunched_10_to_be_relaunched_any_other_reads_as_a_crash_and_a_worker_never_outlives_its_job()
    {
        using var worker = new ScriptedWorker();
        int[] exitCodes = [0, 10, 11, 12, 1, 255];

        var outcomes = exitCodes.Select(exitCode =>
        {
            using var launched = WorkerProcess.Launch(worker.SupervisorExecutable, []);
            worker.End(exitCode);
            return launched.AwaitOutcome();
        }).ToList();
        var killed = WorkerProcess.Launch(worker.SupervisorExecutable, []);
        killed.ForceKill();
        outcomes.Add(killed.AwaitOutcome());
        killed.Dispose();

        Assert.Equal(
            [WorkerOutcome.QuitForGood, WorkerOutcome.Restart, WorkerOutcome.Crashed, WorkerOutcome.Crashed, WorkerOutcome.Crashed, WorkerOutcome.Crashed, WorkerOutcome.Crashed],
            outcomes);
        var launchesBefore = worker.Launches.Count;
        var abandoned = WorkerProcess.Launch(worker.SupervisorExecutable, []);
        Assert.True(SpinWait.SpinUntil(() => worker.Launches.Count > launchesBefore, TimeSpan.FromSeconds(10)));
        var process = Process.GetProcessById(worker.LatestProcessId);
        abandoned.Dispose();
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(5)), "The worker outlived its kill-on-close job.");
    }

    [Fact]
    public void A_crash_is_retried_once_and_a_second_in_a_row_is_not_unless_the_run_before_it_lasted_a_minute()
    {
        var policy = new SupervisorDomain.CrashRetryPolicy();

        Assert.True(policy.ShouldRetryAfterCrash(TimeSpan.FromSeconds(10)));
        Assert.False(policy.ShouldRetryAfterCrash(TimeSpan.FromSeconds(20)));
        policy.Reset();
        Assert.True(policy.ShouldRetryAfterCrash(TimeSpan.FromSeconds(5)));
        Assert.True(policy.ShouldRetryAfterCrash(TimeSpan.FromSeconds(60)));
        Assert.False(policy.ShouldRetryAfterCrash(TimeSpan.FromSeconds(59)));
    }

    [Fact]
    public void The_grid_to_impose_takes_the_saved_desktops_then_the_live_ones_then_blank_ones_up_to_the_configured_count()
    {
        ConfiguredDesktop[] saved = [new("Mail", "/pictures/mail.jpg"), new("Code", null)];
        ObservedDesktop[] live =
        [
            new(new DesktopId(Guid.NewGuid()), "Desktop 1", "/pictures/one.jpg"),
            new(new DesktopId(Guid.NewGuid()), "Desktop 2", null!),
            new(new DesktopId(Guid.NewGuid()), "Desktop 3", "/pictures/three.jpg"),
        ];

        Assert.Equal([saved[0], saved[1], new("Desktop 3", "/pictures/three.jpg"), new("", null)], GridConfigurationToImpose.For(4, saved, live).Desktops);
        Assert.Equal([saved[0]], GridConfigurationToImpose.For(1, saved, live).Desktops);
        Assert.Equal([new("Desktop 1", "/pictures/one.jpg"), new("Desktop 2", null)], GridConfigurationToImpose.For(2, [], live).Desktops);
    }

    [Fact]
    public void Imposing_a_smaller_grid_removes_desktops_from_the_end_renames_the_rest_and_a_rename_outside_then_counts_as_a_change_where_names_are_written()
    {
        using var userData = new UserDataFolder();
        using var standIn = new StandInDesktops();
        standIn.Make(4);
        SettingsStore.Save(new AppSettings { Rows = 1, Columns = 2 });
        DesktopGridConfiguration.Load().ReplaceAll([new ConfiguredDesktop("Mail", null)]);
        using var apartment = new StaApartmentThread();
        using var desktops = new SlionsVirtualDesktops(apartment, Windows11, new EventBus());
        var before = DesktopHost.Current.VirtualDesktops;

        var imposed = ConfiguredGridImposition.ToWindows(desktops, apartment, new RunningSupervisor.MachineBackgroundInMemory(), Windows11);

        Assert.Equal([(before[0].Id, "Mail"), (before[1].Id, before[1].Name)], DesktopHost.Current.VirtualDesktops.Select(it => (it.Id, it.Name)));
        Assert.Equal(["Mail", before[1].Name], DesktopGridConfiguration.Load().Desktops.Select(it => it.Name));
        Assert.False(imposed.WasChangedExternally(desktops.ObserveDesktops()));
        DesktopHost.Current.RenameVirtualDesktop(before[1].Id, "Renamed");
        Assert.True(imposed.WasChangedExternally(desktops.ObserveDesktops()));
        Assert.False(new ImposedDesktopConfiguration(DesktopGridConfiguration.Load().Desktops, new VirtualDesktopCapabilities(19045)).WasChangedExternally(desktops.ObserveDesktops()));
    }

    [Fact]
    public async Task The_feed_stages_only_a_version_newer_than_the_running_one_and_the_one_staged_and_only_as_its_manifest_describes_it()
    {
        using var userData = new UserDataFolder();
        using var feed = new LocalUpdateFeed();
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        var staging = new StagedUpdateArea();
        var updater = new FeedUpdater(feed.Address, new Version(1, 10, 0), staging, http);
        byte[] package = [1, 2, 3];

        async Task<string?> Offering(string version, byte[]? described = null)
        {
            feed.Publish(version, package, described);
            return (await updater.CheckAndStageAsync(CancellationToken.None))?.Version.Text;
        }

        Assert.Null(await Offering("1.9.0"));
        Assert.Null(await Offering("1.10.0"));
        Assert.Null(await Offering("1.10.1", described: [1, 2, 4]));
        Assert.Null(staging.Pending);
        Assert.Equal("1.10.1", await Offering("1.10.1"));
        Assert.Null(await Offering("1.10.1"));
        Assert.Equal("1.11.0", await Offering("1.11.0"));
        Assert.Equal("1.11.0", staging.Pending!.Version.Text);
    }
}
