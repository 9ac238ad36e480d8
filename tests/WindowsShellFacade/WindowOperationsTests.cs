using Quaviren.Core.EventsEX;
using Quaviren.WindowsShellFacade.Events;
using Quaviren.WindowsShellFacade.Windows.Infrastructure;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Closable;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsShellFacade.Windows.Universal.Resizable;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;

namespace Quaviren.Tests.WindowsShellFacade;

public class WindowOperationsTests
{
    /// <summary>An application window as the facade's callers hold one: its handle, open to every operation.</summary>
    private sealed record AppWindow(WindowHandle Handle) : IPositionableWindow, IResizableWindow, IClosableWindow;

    private static AppWindow Open(StandInDesktop desktop, string title, int left, int top, int width, int height) =>
        new(desktop.OpenOtherAppWindow(title, left, top, width, height));

    private static RECT BoundsOnDesktop(IWindow window) => StandInDesktop.Info(window.Hwnd)!.Bounds;

    private static ScreenRect Rect(double left, double top, double width, double height) => new(new ScreenPoint(left, top), new ScreenSize(width, height));

    [Fact]
    public void Moving_resizing_maximising_restoring_foregrounding_and_closing_act_on_the_desktop_window()
    {
        using var desktop = new StandInDesktop();
        var window = Open(desktop, "Operations: the window", 100, 100, 400, 300);
        var other = Open(desktop, "Operations: another window", 700, 100, 300, 200);

        window.MoveTo(new ScreenPoint(200, 150));
        Assert.Equal(new RECT(200, 150, 600, 450), BoundsOnDesktop(window));

        window.SetBounds(Rect(50, 60, 800, 600));
        Assert.Equal(new RECT(50, 60, 850, 660), BoundsOnDesktop(window));

        window.Maximize();
        Assert.True(StandInDesktop.Info(window.Hwnd)!.Maximized);
        Assert.Equal(StandInDesktop.Host.Monitors[0].WorkArea, BoundsOnDesktop(window));
        Assert.Equal(WindowSizeState.Maximized, window.SizeState);

        window.RestoreToNormal();
        Assert.False(StandInDesktop.Info(window.Hwnd)!.Maximized);
        Assert.Equal(new RECT(50, 60, 850, 660), BoundsOnDesktop(window));

        other.StartBringToForeground();
        Assert.True(StandInDesktop.Info(other.Hwnd)!.Foreground);
        window.StartBringToForeground();
        Assert.True(StandInDesktop.Info(window.Hwnd)!.Foreground);
        Assert.True(window.IsForeground);
        Assert.False(other.IsForeground);

        window.Close();
        StandInDesktop.WaitUntil(() => StandInDesktop.Info(window.Hwnd) is null, "the closed window to leave the desktop");
        Assert.NotNull(StandInDesktop.Info(other.Hwnd));
    }

    [Fact]
    public void Growing_and_shrinking_step_through_minimised_restored_and_maximised_and_stop_at_either_end()
    {
        using var desktop = new StandInDesktop();
        var window = Open(desktop, "Size states", 100, 100, 400, 300);

        window.Shrink();
        Assert.Equal(WindowSizeState.Minimized, window.SizeState);
        Assert.True(StandInDesktop.Info(window.Hwnd)!.Minimized);
        window.Shrink();
        Assert.Equal(WindowSizeState.Minimized, window.SizeState);

        window.Grow();
        Assert.Equal(WindowSizeState.Restored, window.SizeState);
        Assert.Equal(new RECT(100, 100, 500, 400), BoundsOnDesktop(window));
        window.Grow();
        Assert.Equal(WindowSizeState.Maximized, window.SizeState);
        window.Grow();
        Assert.Equal(WindowSizeState.Maximized, window.SizeState);

        window.Shrink();
        Assert.Equal(WindowSizeState.Restored, window.SizeState);
    }

    [Fact]
    public void A_maximised_window_fills_its_work_area_and_restores_to_the_normal_bounds_it_was_given()
    {
        using var desktop = new StandInDesktop();
        var window = Open(desktop, "Restore bounds", 100, 100, 400, 300);
        var workArea = ScreenRect.From(StandInDesktop.Host.Monitors[0].WorkArea);

        window.Maximize();
        Assert.True(window.Fills(workArea));
        Assert.Equal(Rect(100, 100, 400, 300), window.RestoreBounds);
        Assert.False(window.RestoreBoundsFill(workArea));

        // The restore rect lands under the cursor at the same relative spot the cursor has on the maximised window.
        var cursor = new ScreenPoint(workArea.Width / 2, 10);
        Assert.Equal(Rect(cursor.Right - 200, 10 - 10 / workArea.Height * 300, 400, 300), window.RestoredRectUnder(cursor));

        window.SetNormalBounds(Rect(300, 200, 640, 480));
        Assert.Equal(WindowSizeState.Restored, window.SizeState);
        Assert.Equal(new RECT(300, 200, 940, 680), BoundsOnDesktop(window));
        Assert.Equal(Rect(300, 200, 640, 480), window.RestoreBounds);
    }

    [Fact]
    public void Restacking_a_group_puts_it_on_top_in_list_order_and_announces_the_first_window_once()
    {
        using var desktop = new StandInDesktop();
        var first = Open(desktop, "Stack: first", 100, 100, 300, 200);
        var second = Open(desktop, "Stack: second", 120, 120, 300, 200);
        var third = Open(desktop, "Stack: third", 140, 140, 300, 200);
        var restacks = desktop.Hear<IWindowHandleEvent.ReStacked>();

        first.SendToBack();
        Assert.Equal(first.Hwnd, StandInDesktop.Host.TopLevelWindows().Last(it => it.Title.StartsWith("Stack:")).Handle);

        new IPositionableWindow[] { second, first, third }.BringToFrontInOrder();

        var order = StandInDesktop.Host.TopLevelWindows().Where(it => it.Title.StartsWith("Stack:")).Select(it => it.Handle);
        Assert.Equal([second.Hwnd, first.Hwnd, third.Hwnd], order);
        Assert.All([first, second, third], it => Assert.False(it.Handle.Styles.Extended.HasFlag(User32.WindowStylesEx.WS_EX_TOPMOST)));
        Assert.Equal([first.Hwnd, second.Hwnd], restacks.All.Select(it => it.Window.Hwnd));
    }
}
