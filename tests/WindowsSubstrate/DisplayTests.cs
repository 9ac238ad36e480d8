using Quaviren.Events;
using Quaviren.WindowsSubstrate.Abstractions.Displays;
using Quaviren.WindowsSubstrate.Abstractions.Events.Displays;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Displays;
using Quaviren.WindowsSubstrate.ShellState;
using Quaviren.WindowsSubstrate.VirtualScreenSpace;
using Vanara.PInvoke;
using Vanara.Windows.Host;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Tests.WindowsSubstrate;

public class DisplayTests
{
    private static DesktopHost Desktop => DesktopHost.Current;

    [Fact]
    public void Monitors_work_areas_and_the_primary_are_read_and_a_connected_monitor_is_published()
    {
        var bus = new EventBus();
        using var heard = new Heard<IDisplayEvent>(bus);
        using var displays = new Win32Displays(bus);
        var screen = OsVirtualScreenReading.Take();
        var configuration = displays.ReadConfiguration();
        Assert.Equal(Desktop.Monitors.Select(it => new Monitor(ScreenRect.From(it.Bounds), ScreenRect.From(it.WorkArea), it.IsPrimary)), screen.Monitors);
        Assert.Equal(screen.PrimaryMonitor.Bounds.Size, displays.PrimaryDisplaySize());

        var right = (int)screen.Bounds.Right;
        var added = Desktop.AddMonitor(new RECT(right, 0, right + 1280, 1024));
        try
        {
            heard.Next<IDisplayEvent.ConfigurationChanged>();
            var now = OsVirtualScreenReading.Take();
            var connected = now.Monitors.Single(it => it.Bounds == ScreenRect.From(added.Bounds));
            Assert.False(connected.IsPrimary);
            Assert.True(connected.WorkArea.Height < connected.Bounds.Height);
            Assert.Equal(ScreenRect.FromEdges(screen.Bounds.Left, screen.Bounds.Top, right + 1280, screen.Bounds.Bottom), now.Bounds);
            // Every monitor of this desktop runs at 100 % scaling: 96 DPI.
            Assert.Equal(
                new DisplayConfiguration([.. now.Monitors.Select(it => new DisplayConfiguration.MonitorConfiguration(it.Bounds, it.WorkArea, it.IsPrimary, 96))]),
                displays.ReadConfiguration());
            Assert.NotEqual(configuration, displays.ReadConfiguration());
        }
        finally
        {
            Desktop.RemoveMonitor(added.Number);
        }
        heard.Next<IDisplayEvent.ConfigurationChanged>();
        Assert.Equal(configuration, displays.ReadConfiguration());
    }

    [Fact]
    public void A_foreground_app_covering_a_whole_monitor_owns_the_screen_until_it_no_longer_covers_it()
    {
        var fullScreen = new Shell32ForegroundFullScreenExperience();
        var primary = Desktop.Monitors[0].Bounds;
        var window = Desktop.OpenWindow("Full-screen game", primary);
        try
        {
            Assert.True(fullScreen.OwnsTheScreen);
            User32.SetWindowPos(window, HWND.NULL, primary.left, primary.top, primary.Width / 2, primary.Height, User32.SetWindowPosFlags.SWP_NOZORDER);
            Assert.False(fullScreen.OwnsTheScreen);
        }
        finally
        {
            Desktop.CloseWindow(window);
        }
    }
}
