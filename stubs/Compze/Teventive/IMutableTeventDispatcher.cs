// Stand-in for the Compze library's tevent dispatcher (not served): written from this tree's calls.
namespace Compze.Teventive;

/// <summary>
/// Delivers events to registered subscribers, synchronously on the dispatching thread. Registration and
/// disposal of subscribers may happen on any thread, also from inside a handler.
/// </summary>
public interface IMutableTeventDispatcher<TEventInterface>
{
    static IMutableTeventDispatcher<TEventInterface> New(TeventDispatcherConfig config) => new TeventDispatcher<TEventInterface>(config);

    /// <summary>Adds a subscriber with no handlers yet; add them with <see cref="ITeventSubscriber{TEventInterface}.For{TEvent}"/>.</summary>
    ITeventSubscriber<TEventInterface> Register();

    /// <summary>
    /// Hands <paramref name="event"/> to every handler, of every live subscriber, whose event type the event
    /// is assignable to (base classes and interfaces included), in registration order. An exception from a
    /// handler stops the dispatch and reaches the caller.
    /// </summary>
    void Dispatch(TEventInterface @event);
}

/// <summary>A subscriber's handlers; disposing it unregisters them all.</summary>
public interface ITeventSubscriber<TEventInterface> : IDisposable
{
    /// <summary>Adds a handler for events assignable to <typeparamref name="TEvent"/> and returns this subscriber.</summary>
    ITeventSubscriber<TEventInterface> For<TEvent>(Action<TEvent> handler) where TEvent : TEventInterface;
}

/// <summary>How a dispatcher treats events.</summary>
public sealed class TeventDispatcherConfig
{
    private TeventDispatcherConfig() { }

    /// <summary>An event that no handler takes is dropped without error.</summary>
    public static TeventDispatcherConfig IgnoreAllUnhandled { get; } = new();
}
