using Quaviren.Events;
using Quaviren.Foundation.COM;
using Quaviren.WindowsSubstrate.Abstractions.Events.Windows;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Quaviren.WindowsSubstrate.OwnedWindows;
using Quaviren.WindowsSubstrate.WinEventReports;
using Quaviren.WindowsSubstrate.WindowSystem;
using Vanara.PInvoke;
using Vanara.Windows.Host;

// The reports carry the raw handle they were made from; consumers read it through Quaviren.Core's WindowHandle
// extension, which is of no use here.
#pragma warning disable CS0618

namespace Quaviren.Tests.WindowsSubstrate;

public class WinEventReportTests
{
    private static DesktopHost Desktop => DesktopHost.Current;

    [Fact]
    public void Creation_movement_focus_and_destruction_of_a_window_reach_subscribers_as_reports()
    {
        var bus = new EventBus();
        using var heard = new Heard<IWinEventReport>(bus);
        using var publisher = new WinEventHookReportPublisher(bus);
        var windows = new Win32WindowSystem();

        var window = Desktop.OpenWindow("Reported", new RECT(200, 150, 800, 550));
        var other = Desktop.OpenWindow("Reported too", new RECT(900, 150, 1300, 550));
        try
        {
            var created = heard.Next<IWinEventReport.Created>(it => it.Hwnd == window);
            Assert.Equal(Rect(200, 150, 600, 400), Assert.IsAssignableFrom<IWinEventReport.PropertyUpdated.Bounds>(created).Bounds);

            windows.SetWindowPos(window, HWND.NULL, 300, 250, 600, 400, User32.SetWindowPosFlags.SWP_NOZORDER | User32.SetWindowPosFlags.SWP_NOACTIVATE);
            Assert.Equal(Rect(300, 250, 600, 400), heard.Next<IWinEventReport.LocationChanged>(it => it.Hwnd == window).Bounds);

            windows.SwitchToThisWindow(window);
            heard.Next<IWinEventReport.BecameForegroundWindow>(it => it.Hwnd == window);

            Desktop.CloseWindow(window);
            heard.Next<IWinEventReport.Destroyed>(it => it.Hwnd == window);
        }
        finally
        {
            Desktop.CloseWindow(window);
            Desktop.CloseWindow(other);
        }
    }

    [Fact]
    public void Windows_inside_other_windows_are_not_reported()
    {
        var bus = new EventBus();
        using var heard = new Heard<IWinEventReport>(bus);
        using var publisher = new WinEventHookReportPublisher(bus);
        using var thread = new StaApartmentThread();
        var fabric = new Win32OwnedWindowFabric();

        var (frame, inside) = thread.Run(() =>
        {
            var frame = fabric.CreateWindow("STATIC", new WindowStyles(User32.WindowStyles.WS_POPUP, 0), HWND.NULL, 10, 10, 300, 200);
            var inside = fabric.CreateWindow("STATIC", new WindowStyles(User32.WindowStyles.WS_CHILD, 0), frame, 5, 5, 50, 50);
            return (frame, inside);
        });
        // The reports follow the windows' events on the hook thread; a window already gone by then has none.
        var reports = heard.Until<IWinEventReport.Created>(it => it.Hwnd == frame).ToList();
        thread.Run(() =>
        {
            fabric.DestroyWindow(inside);
            fabric.DestroyWindow(frame);
        });

        reports.AddRange(heard.Until<IWinEventReport.Destroyed>(it => it.Hwnd == frame));
        Assert.DoesNotContain(reports, it => it.Hwnd == inside);
    }

    private static ScreenRect Rect(double left, double top, double width, double height) => new(new ScreenPoint(left, top), new ScreenSize(width, height));
}
