using Quaviren.Core.EventsEX;
using Quaviren.Core.Windows.Owned;
using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Core.Windows.Registry.NonManaged;
using Quaviren.Events;
using Quaviren.Events.Windows;
using Quaviren.Tests.WindowsShellFacade;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Closable;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsShellFacade.Windows.Universal.Resizable;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.Events.Windows;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.WinEventReports;
using Vanara.PInvoke;

namespace Quaviren.Tests.Core;

public class WindowRegistryTests
{
    private static ScreenRect Rect(double left, double top, double width, double height) => new(new ScreenPoint(left, top), new ScreenSize(width, height));

    private static bool About(IWindowEvent @event, HWND window) => @event.Window.Hwnd == window;

    [Fact]
    public void A_window_created_moved_restacked_minimised_and_closed_on_the_desktop_shows_up_so_in_the_registry()
    {
        using var desktop = new StandInDesktop();
        var registry = StandInRegistry.Install(desktop);
        var uiThread = desktop.Keep(new ApartmentUiThread());
        desktop.Keep(new WindowEventInterpreter(desktop.Bus, registry));
        desktop.Keep(new RestackPublisher(desktop.Bus, registry, uiThread));
        var events = desktop.Hear<IWindowEvent>();
        desktop.Keep(new WinEventHookReportPublisher(desktop.Bus));

        var app = desktop.OpenOtherAppWindow("Registry: app", 100, 100, 400, 300);
        var created = (WindowEvent.Created)events.WaitFor(it => it is IWindowEvent.Created && About(it, app), "the app window's creation");
        Assert.Equal((new ScreenPoint(100, 100), new ScreenSize(400, 300)), (created.Position, created.Size));
        var managed = Assert.IsType<ManagedWindow>(registry.Of(app));
        Assert.Contains(managed, registry.ManagedWindows());
        Assert.True(managed.DesktopAffinity.IsBoundTo(new DesktopId(StandInDesktop.Host.CurrentVirtualDesktop)));

        managed.MoveTo(new ScreenPoint(300, 200));
        var moved = (WindowEvent.Moved)events.WaitFor(it => it is IWindowEvent.Moved && About(it, app), "the app window's move");
        Assert.Equal(new ScreenPoint(300, 200), moved.Position);
        Assert.Equal(Rect(300, 200, 400, 300), registry.Of(app).Bounds);

        var other = desktop.OpenOtherAppWindow("Registry: other app", 150, 150, 400, 300);
        events.WaitFor(it => it is IWindowEvent.Created && About(it, other), "the other app window's creation");
        Assert.True(registry.Of(other).ZIndex > registry.Of(app).ZIndex);
        // The restacks announced so far (each window that became the foreground one is raised) are out first.
        uiThread.Run(() => { });
        var heardBefore = events.Count;
        managed.BringToFront();
        events.WaitFor(it => it is IWindowEvent.Restacked && About(it, app), "the app window's restack", heardBefore);
        Assert.True(registry.Of(app).ZIndex > registry.Of(other).ZIndex);

        managed.Minimize();
        events.WaitFor(it => it is IWindowEvent.Minimized && About(it, app), "the app window's minimising");
        Assert.Equal(Quaviren.WindowsShellFacade.Windows.Infrastructure.WindowSizeState.Minimized, ((ManagedWindow)registry.Of(app)).SizeState);

        managed.Close();
        events.WaitFor(it => it is IWindowEvent.Destroyed && About(it, app), "the app window's destruction");
        Assert.DoesNotContain(registry.TopLevelWindows(), it => it.Handle.Hwnd == app);
        Assert.Contains(registry.ManagedWindows(), it => it.Handle.Hwnd == other);

        // The process's own windows belong to its UI thread, like the registry's rereads.
        MessageReceivingWindow own = null!;
        uiThread.Run(() => own = new TestMessageWindowClass().CreateAt(400, 300, 200, 100));
        try
        {
            events.WaitFor(it => it is IWindowEvent.Created && About(it, own.Handle), "the own window's creation");
            Assert.NotEqual(Guid.Empty, StandInDesktop.Info(own.Handle)!.VirtualDesktopId);
            Assert.IsType<NonManagedQuavirenWindow>(registry.Of(own.Handle));
            Assert.DoesNotContain(registry.ManagedWindows(), it => it.Handle == own.Handle);
        }
        finally
        {
            uiThread.Run(own.Dispose);
        }
    }

    [Fact]
    public void Only_application_windows_with_a_desktop_are_managed_and_the_z_index_counts_up_from_the_bottom()
    {
        using var desktop = new StandInDesktop();
        var registry = StandInRegistry.Install(desktop);
        var app = desktop.OpenOtherAppWindow("Kinds: app", 100, 100, 400, 300);

        var windows = registry.TopLevelWindows();

        Assert.IsType<ManagedWindow>(windows.Single(it => it.Handle.Hwnd == app));
        Assert.Contains(registry.Taskbars(), it => it.Handle.ClassName == "Shell_TrayWnd");
        var programManager = windows.Single(it => it.Handle.ClassName == "Progman");
        Assert.Equal(typeof(RegistryWindow), programManager.GetType());
        Assert.All(registry.ManagedWindows(), it => Assert.Equal(WindowKind.UnknownPotentiallyApplication, it.Kind));
        Assert.Equal(Enumerable.Range(0, windows.Count).Reverse(), windows.Select(it => it.ZIndex));
        Assert.Equal(
            StandInDesktop.Host.TopLevelWindows().Select(it => it.Handle).Where(it => it == app || it == programManager.Handle.Hwnd),
            windows.Select(it => it.Handle.Hwnd).Where(it => it == app || it == programManager.Handle.Hwnd));
    }

    [Fact]
    public void A_location_report_publishes_a_placement_change_over_a_move_or_resize_and_nothing_without_a_baseline_or_while_minimised()
    {
        using var desktop = new StandInDesktop();
        var registry = StandInRegistry.Install(desktop);
        desktop.Keep(new WindowEventInterpreter(desktop.Bus, registry));
        var events = desktop.Hear<IWindowEvent>();
        var app = desktop.OpenOtherAppWindow("Interpreter: app", 100, 100, 400, 300);
        WindowHandle window = app;
        var workArea = ScreenRect.From(StandInDesktop.Host.Monitors[0].WorkArea);

        // Never seen before: only a baseline. Unchanged: nothing.
        desktop.Bus.Publish(new WinEventReport.LocationChanged(app, Rect(100, 100, 400, 300)));
        desktop.Bus.Publish(new WinEventReport.LocationChanged(app, Rect(100, 100, 400, 300)));
        desktop.Bus.Publish(new WinEventReport.LocationChanged(app, Rect(150, 100, 400, 300)));
        desktop.Bus.Publish(new WinEventReport.LocationChanged(app, Rect(150, 100, 500, 300)));
        desktop.Bus.Publish(new WinEventReport.LocationChanged(app, Rect(0, 0, 640, 480)));
        window.Maximize();
        desktop.Bus.Publish(new WinEventReport.LocationChanged(app, workArea));
        window.Minimize();
        desktop.Bus.Publish(new WinEventReport.MinimizeStarted(app));
        desktop.Bus.Publish(new WinEventReport.LocationChanged(app, Rect(-32000, -32000, 160, 28)));
        window.RestoreToNormal();
        desktop.Bus.Publish(new WinEventReport.MinimizeEnded(app));

        Assert.Collection(events.All,
            it => Assert.Equal(new ScreenPoint(150, 100), Assert.IsType<WindowEvent.Moved>(it).Position),
            it => Assert.Equal(new ScreenSize(500, 300), Assert.IsType<WindowEvent.Resized>(it).Size),
            it => Assert.Equal((new ScreenPoint(0, 0), new ScreenSize(640, 480)), (Assert.IsType<WindowEvent.MovedAndResized>(it).Position, ((WindowEvent.MovedAndResized)it).Size)),
            it => Assert.Equal(workArea.Size, Assert.IsType<WindowEvent.Maximized>(it).Size),
            it => Assert.IsType<WindowEvent.Minimized>(it),
            it => Assert.Equal(WindowPlacementState.Maximized, Assert.IsType<WindowEvent.Unminimized>(it).PlacementState));
    }
}
