using Quaviren.Events;
using Quaviren.Events.Windows;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;

namespace Quaviren.Tests.Events;

public class EventBusTests
{
    [Fact]
    public void A_published_window_event_reaches_the_subscribers_of_every_fact_it_carries_and_no_others()
    {
        var bus = new EventBus();
        var positions = new List<ScreenPoint>();
        var destroyed = new List<IWindowEvent.Destroyed>();
        using var subscription = bus.Subscribe()
            .For<IWindowEvent.PropertyUpdated.Position>(it => positions.Add(it.Position))
            .For<IWindowEvent.Destroyed>(destroyed.Add);

        bus.Publish(new WindowEvent.MovedAndResized(new HWND(7), new ScreenRect(new ScreenPoint(10, 20), new ScreenSize(300, 200))));
        bus.Publish(new WindowEvent.Resized(new HWND(7), new ScreenSize(1, 1)));

        Assert.Equal([new ScreenPoint(10, 20)], positions);
        Assert.Empty(destroyed);
    }

    [Fact]
    public void A_disposed_subscription_hears_nothing_more()
    {
        var bus = new EventBus();
        var heard = 0;
        var subscription = bus.Subscribe().For<IWindowEvent.Destroyed>(_ => heard++);
        bus.Publish(new WindowEvent.Destroyed(new HWND(7)));

        subscription.Dispose();
        bus.Publish(new WindowEvent.Destroyed(new HWND(7)));

        Assert.Equal(1, heard);
    }
}
