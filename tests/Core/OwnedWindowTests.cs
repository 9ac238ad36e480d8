using Quaviren.Core.Windows.Owned;
using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.NonManaged;
using Quaviren.Tests.WindowsShellFacade;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.WindowClientAreaSpace;
using Vanara.PInvoke;

namespace Quaviren.Tests.Core;

public class OwnedWindowTests
{
    private static nint ClientPoint(int x, int y) => (y << 16) | x;

    private static WindowMouseMessage Message(WindowMouseMessageKind kind, int x, int y) =>
        new(kind, new WindowClientAreaPoint(new Pixels(x), new Pixels(y)));

    [Fact]
    public void A_message_receiving_window_gets_the_mouse_messages_posted_to_it_and_no_others()
    {
        using var desktop = new StandInDesktop();
        StandInRegistry.Install(desktop);
        using var window = new TestMessageWindowClass().CreateAt(10, 10, 200, 100);
        var received = new List<WindowMouseMessage>();
        window.HandleWith(message =>
        {
            received.Add(message);
            return true;
        });

        Assert.True(User32.PostMessage(window.Handle, (uint)User32.WindowMessage.WM_LBUTTONDOWN, 0, ClientPoint(12, 34)));
        Assert.True(User32.PostMessage(window.Handle, 0x0400 /* WM_USER */, 0, ClientPoint(1, 1)));
        Assert.True(User32.PostMessage(window.Handle, (uint)User32.WindowMessage.WM_MOUSEMOVE, 0, ClientPoint(20, 40)));
        TestMessageWindowClass.DispatchWaitingMessages();

        Assert.Equal([Message(WindowMouseMessageKind.LeftButtonDown, 12, 34), Message(WindowMouseMessageKind.MouseMove, 20, 40)], received);
    }

    [Fact]
    public void A_closed_message_receiving_window_leaves_the_desktop_and_hears_nothing_more()
    {
        using var desktop = new StandInDesktop();
        StandInRegistry.Install(desktop);
        var window = new TestMessageWindowClass().CreateAt(10, 10, 200, 100);
        var heard = 0;
        window.HandleWith(_ => ++heard > 0);
        Assert.True(User32.PostMessage(window.Handle, (uint)User32.WindowMessage.WM_MOUSEMOVE, 0, ClientPoint(1, 1)));

        window.Dispose();
        TestMessageWindowClass.DispatchWaitingMessages();

        Assert.Equal(0, heard);
        Assert.Null(StandInDesktop.Info(window.Handle));
        Assert.False(User32.PostMessage(window.Handle, (uint)User32.WindowMessage.WM_MOUSEMOVE, 0, ClientPoint(1, 1)));
    }

    [Fact]
    public void A_foreground_foothold_window_takes_the_foreground()
    {
        using var desktop = new StandInDesktop();
        var registry = StandInRegistry.Install(desktop);
        var app = desktop.OpenOtherAppWindow("Foothold: app", 100, 100, 400, 300);
        Assert.True(StandInDesktop.Info(app)!.Foreground);

        using var foothold = new ForegroundFootholdWindowClass().CreateOffScreen();

        Assert.True(StandInDesktop.Info(foothold.Handle)!.Foreground);
        Assert.Equal(new RECT(-30_000, -30_000, -29_999, -29_999), StandInDesktop.Info(foothold.Handle)!.Bounds);
        Assert.IsType<NonManagedQuavirenWindow>(registry.Of(foothold.Handle));

        registry.Of(app).Handle.StartBringToForeground();
        Assert.True(StandInDesktop.Info(app)!.Foreground);
        foothold.AsWindow().StartBringToForeground();
        Assert.True(foothold.AsWindow().IsForeground);
        Assert.False(StandInDesktop.Info(app)!.Foreground);
    }
}
