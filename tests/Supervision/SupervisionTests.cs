using System.Diagnostics;
using Quaviren.Foundation;
using Quaviren.Settings.Desktops;
using Vanara.PInvoke;
using Vanara.Windows.Host;

namespace Quaviren.Tests.Supervision;

/// <summary>
/// The supervisor and its worker together, behind the supervisor's gates: supervising and restarting the worker,
/// quitting, imposing the configured grid, and restarting on a desktop or display change.
/// </summary>
public sealed class SupervisionTests
{
    private static DesktopHost Host => DesktopHost.Current;

    [Fact]
    public void Exit_from_the_tray_reaches_the_worker_which_quits_then_the_wallpapers_are_handed_back_and_supervision_ends_with_0()
    {
        using var worker = new ScriptedWorker().HeedRequests();
        using var supervisor = new RunningSupervisor(worker.SupervisorExecutable, worker.Channel, desktops: 3, rows: 1,
            new ConfiguredDesktop("Mail", "/pictures/mail.jpg"), new ConfiguredDesktop("Code", "/pictures/code.jpg"), new ConfiguredDesktop("Games", null));
        supervisor.WaitUntilLaunched(worker, 1);
        // While it runs, the worker shows each desktop's wallpaper itself over one Windows wallpaper.
        foreach (var desktop in Host.VirtualDesktops) Host.SetVirtualDesktopWallpaper(desktop.Id, "/pictures/flat.jpg");

        var clock = Stopwatch.StartNew();
        supervisor.Choose("Exit");

        Assert.Equal(0, supervisor.Ended());
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), "The worker was forced instead of quitting.");
        Assert.Equal([WorkerRequest.QuitForGood], worker.Heard);
        Assert.Equal(["--worker --trace"], worker.Launches);
        Assert.Equal([("Mail", "/pictures/mail.jpg"), ("Code", "/pictures/code.jpg"), ("Games", "/pictures/flat.jpg")], RunningSupervisor.WindowsDesktops);
    }

    [Fact]
    public void A_worker_that_ignores_the_exit_request_is_killed_after_5_s_and_not_launched_again()
    {
        using var worker = new ScriptedWorker();
        using var supervisor = new RunningSupervisor(worker.SupervisorExecutable, worker.Channel, desktops: 1, rows: 1);
        supervisor.WaitUntilLaunched(worker, 1);

        var clock = Stopwatch.StartNew();
        supervisor.Choose("Exit");

        Assert.Equal(0, supervisor.Ended());
        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(9));
        Assert.Equal(1, supervisor.Launches);
    }

    [Fact]
    public void The_built_worker_crashes_here_is_relaunched_once_then_failed_mode_offers_Restart_Worker_which_brings_it_back()
    {
        // The worker built beside the supervisor. On this host it ends in its own start, a quick crash: without a
        // display at the window system's start, under one where its bootstrap reads the Windows registry.
        using var supervisor = new RunningSupervisor(Path.Combine(AppContext.BaseDirectory, "Quaviren.Supervisor"), "Quaviren.WorkerRequests.Test.None",
            desktops: 1, rows: 1, new ConfiguredDesktop("Mail", "/pictures/mail.jpg"));

        supervisor.WaitUntil(() => supervisor.FailedModes == 1, "failed mode is entered");
        Assert.Equal(2, supervisor.Launches);
        Assert.True(supervisor.Shows("Quaviren's worker crashed. If you agree, Quaviren sends a crash report"));
        Assert.True(supervisor.Shows("Quaviren's worker stopped and couldn't restart."));
        Assert.Equal("/pictures/mail.jpg", RunningSupervisor.WindowsDesktops[0].Wallpaper);
        supervisor.WaitUntil(() => supervisor.TrayMenu[0] == "Restart Worker", "the tray offers Restart Worker");

        supervisor.Choose("Restart Worker");

        // A fresh worker with a fresh budget: it is relaunched once more before failed mode is entered again.
        supervisor.WaitUntil(() => supervisor.FailedModes == 2, "failed mode is entered again");
        Assert.Equal(4, supervisor.Launches);
        supervisor.WaitUntil(() => supervisor.TrayMenu.Count(it => it == "Restart Worker") == 1, "the tray offers Restart Worker again");
        supervisor.Choose("Exit");
        Assert.Equal(0, supervisor.Ended());
        Assert.Equal(4, supervisor.Launches);
    }

    [Fact]
    public void A_configured_2_by_3_grid_is_imposed_on_2_desktops_and_a_desktop_removed_outside_Quaviren_restarts_the_worker_with_the_reset_notice()
    {
        ConfiguredDesktop[] configured = [.. new[] { "Mail", "Code", "Docs", "Chat", "Music", "Games" }.Select(name => new ConfiguredDesktop(name, $"/pictures/{name}.jpg"))];
        using var worker = new ScriptedWorker().HeedRequests();
        using var supervisor = new RunningSupervisor(worker.SupervisorExecutable, worker.Channel, desktops: 2, rows: 2, configured);
        supervisor.WaitUntilLaunched(worker, 1);
        Assert.Equal(configured.Select(it => it.Name), RunningSupervisor.WindowsDesktops.Select(it => it.Name));
        Assert.Equal(["picture as it is", "fit Fit"], supervisor.MachineBackground.Imposed);

        Host.RemoveVirtualDesktop(Host.VirtualDesktops[3].Id, Host.VirtualDesktops[0].Id);

        supervisor.WaitUntilLaunched(worker, 2);
        Assert.Equal([WorkerRequest.Restart], worker.Heard);
        Assert.True(supervisor.Shows("Quaviren manages your virtual desktops"));
        Assert.Equal(configured.Select(it => it.Name), RunningSupervisor.WindowsDesktops.Select(it => it.Name));
        supervisor.Choose("Exit");
        Assert.Equal(0, supervisor.Ended());
        Assert.Equal(configured.Select(it => (it.Name, it.Wallpaper!)), RunningSupervisor.WindowsDesktops);
    }

    [Fact]
    public void A_connected_monitor_restarts_the_worker_once_the_full_screen_app_in_front_has_left()
    {
        using var worker = new ScriptedWorker().HeedRequests();
        using var monitor = new ConnectedMonitor();
        using var supervisor = new RunningSupervisor(worker.SupervisorExecutable, worker.Channel, desktops: 1, rows: 1);
        supervisor.WaitUntilLaunched(worker, 1);
        var game = Host.OpenWindow("Full-screen game", Host.Monitors[0].Bounds);

        monitor.Connect();
        supervisor.Idle(TimeSpan.FromSeconds(1.5));
        Assert.Empty(worker.Heard);

        Host.CloseWindow(game);
        supervisor.WaitUntilLaunched(worker, 2);
        Assert.Equal([WorkerRequest.Restart], worker.Heard);
    }

    /// <summary>A second monitor, right of the others, disconnected again at the end.</summary>
    private sealed class ConnectedMonitor : IDisposable
    {
        private HostMonitor? _connected;

        public void Connect()
        {
            var right = Host.Monitors.Max(it => it.Bounds.right);
            _connected = Host.AddMonitor(new RECT(right, 0, right + 1280, 1024));
        }

        public void Dispose()
        {
            if (_connected is { } monitor) Host.RemoveMonitor(monitor.Number);
        }
    }
}
