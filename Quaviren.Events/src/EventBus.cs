/*
 * Holds one shared event dispatcher as an ambient instance, so code publishes events and gets
 * subscribers through EventBus.Current. Setup installs it for the whole process or for the current
 * test context, and disposing the returned handle ends that installation.
 */
using Quaviren.Foundation.Infrastructure;
using Compze.Teventive;
using Compze.Abstractions.Tessaging.Public;

namespace Quaviren.Events;

public class EventBus
{
    private static readonly AmbientInstance<EventBus> Ambient = new("EventBus");

    public static EventBus Current => Ambient.Current;

    public static IDisposable InstallForProcess(EventBus eventBus) => Ambient.InstallForProcess(eventBus);

    public static IDisposable InstallForCurrentTestContext(EventBus eventBus) => Ambient.InstallForCurrentTestContext(eventBus);

    private readonly IMutableTeventDispatcher<ITevent> _dispatcher = IMutableTeventDispatcher<ITevent>.New(TeventDispatcherConfig.IgnoreAllUnhandled);

    /// <summary>
    /// Each call registers a new subscriber on the same dispatcher that Publish sends to.
    /// </summary>
    public ITeventSubscriber<ITevent> Subscribe() => _dispatcher.Register();

    public void Publish(ITevent @event) => _dispatcher.Dispatch(@event);
}
