using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Desktops;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Overlay;
using Quaviren.Tests.Switching;
using Quaviren.Tests.Wallpapers;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Tests.Mirrors;

/// <summary>
/// The taskbar each desktop shows, captured from the screen while that desktop is on it, so the desktop's mirrors (in
/// the grid and in a glide) show the right one.
/// </summary>
public sealed class TaskbarCaptureTests
{
    [Fact]
    public void After_a_switch_the_taskbar_is_captured_once_and_the_mirror_of_that_desktop_shows_it()
    {
        using var worker = new WorkerOverStandIns(desktops: 2);
        SwitchingWorker.Idle(TimeSpan.FromMilliseconds(300));
        var taskbars = worker.Resolve<DesktopTaskbars>();
        var second = WorkerOverStandIns.OnUi(() => worker.Resolve<DesktopGrid>().Desktops[1]);
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance) { taskbars.For(second.Id) };

        WorkerOverStandIns.Host.SwitchVirtualDesktop(WorkerOverStandIns.DesktopId(2));
        for (var waited = TimeSpan.Zero; waited < TimeSpan.FromMilliseconds(800); waited += TimeSpan.FromMilliseconds(20))
        {
            SwitchingWorker.Idle(TimeSpan.FromMilliseconds(20));
            seen.Add(taskbars.For(second.Id));
        }

        // One capture, of the stand-in's taskbar (drawn in its dark grey) where it sits on the screen.
        Assert.Equal(2, seen.Count);
        var capture = Assert.Single(taskbars.For(second.Id));
        User32.GetWindowRect(User32.FindWindow("Shell_TrayWnd", null), out var tray);
        Assert.Equal(new ScreenRect(new ScreenPoint(tray.left, tray.top), new ScreenSize(tray.Width, tray.Height)), capture.Bounds);
        Assert.All(capture.Pixels.Bytes.Chunk(4), it => Assert.Equal([0x20, 0x20, 0x20, 0xFF], it));

        // The desktop's mirror of the monitor shows that capture where the taskbar sits on the monitor.
        WorkerOverStandIns.OnUi(() =>
        {
            var screen = worker.Resolve<VirtualScreen>();
            var monitor = screen.PrimaryMonitor;
            var mirror = worker.Resolve<DesktopMonitorMirrorCache>().For(new DesktopMonitor(worker.Resolve<DesktopGrid>().Desktops[1], monitor));
            mirror.Place(screen.Bounds);
            using var shown = new ShownOnTestWindow(worker.Resolve<CompositionDevice>(), mirror.TaskbarVisual);
            var picture = Assert.Single(shown.Composed!.Children);
            Assert.Equal((capture.Bounds.Left - monitor.Bounds.Left, capture.Bounds.Top - monitor.Bounds.Top), (picture.OffsetX.Constant, picture.OffsetY.Constant));
            Assert.Equal(capture.Pixels.Bytes, picture.Content!.Pixels.ToArray());
            return 0;
        });
    }

    [Fact]
    public void Quick_switches_are_captured_once_200_ms_after_the_last_and_never_while_a_grid_covers_the_screen()
    {
        using var worker = new WorkerOverStandIns(desktops: 3);
        SwitchingWorker.Idle(TimeSpan.FromMilliseconds(300));
        var taskbars = worker.Resolve<DesktopTaskbars>();
        var desktops = WorkerOverStandIns.OnUi(() => worker.Resolve<DesktopGrid>().Desktops.Take(3).Select(it => it.Id).ToList());
        var before = taskbars.For(desktops[2]);

        // Through desktop 2 to desktop 3 without stopping: only desktop 3, where the switching settles, is captured.
        WorkerOverStandIns.Host.SwitchVirtualDesktop(WorkerOverStandIns.DesktopId(2));
        WorkerOverStandIns.Host.SwitchVirtualDesktop(WorkerOverStandIns.DesktopId(3));
        var switchedAt = DateTime.UtcNow;
        SwitchingWorker.WaitUntil(() => !ReferenceEquals(taskbars.For(desktops[2]), before), "desktop 3's taskbar is captured");
        Assert.True(DateTime.UtcNow - switchedAt >= TimeSpan.FromMilliseconds(200), "The capture came before the switching had settled for 200 ms.");
        Assert.Same(taskbars.For(desktops[2]), taskbars.For(desktops[1]));

        // With the grid open over the screen, a switch captures nothing: the screen shows the grid, not the taskbar.
        var firstDesktops = taskbars.For(desktops[0]);
        var hub = worker.Resolve<OverlaysControllerHub>();
        WorkerOverStandIns.OnUi(() => { hub.ToggleStitched(); return 0; });
        WorkerOverStandIns.Host.SwitchVirtualDesktop(WorkerOverStandIns.DesktopId(1));
        SwitchingWorker.Idle(TimeSpan.FromMilliseconds(500));
        Assert.True(WorkerOverStandIns.OnUi(() => hub.IsAnyGridVisible));
        Assert.Same(firstDesktops, taskbars.For(desktops[0]));
    }
}
