// Stand-in for the Compze library's tevent dispatcher (not served): written from this tree's calls.
namespace Compze.Teventive;

internal sealed class TeventDispatcher<TEventInterface> : IMutableTeventDispatcher<TEventInterface>
{
    private readonly Lock _lock = new();
    // Copied on every change, so a dispatch can walk a snapshot without holding the lock.
    private Subscriber[] _subscribers = [];

    // IgnoreAllUnhandled is the only configuration there is: an event nobody handles is simply dropped.
    public TeventDispatcher(TeventDispatcherConfig config) => ArgumentNullException.ThrowIfNull(config);

    public ITeventSubscriber<TEventInterface> Register()
    {
        var subscriber = new Subscriber(this);
        using (_lock.EnterScope()) _subscribers = [.. _subscribers, subscriber];
        return subscriber;
    }

    public void Dispatch(TEventInterface @event)
    {
        ArgumentNullException.ThrowIfNull(@event);
        // A snapshot: handlers may register or dispose subscribers while the event is delivered.
        foreach (var subscriber in Volatile.Read(ref _subscribers))
            subscriber.Deliver(@event);
    }

    private void Unregister(Subscriber subscriber)
    {
        using (_lock.EnterScope()) _subscribers = [.. _subscribers.Where(it => it != subscriber)];
    }

    private sealed class Subscriber(TeventDispatcher<TEventInterface> dispatcher) : ITeventSubscriber<TEventInterface>
    {
        private Action<TEventInterface>[] _handlers = [];
        private volatile bool _disposed;

        public ITeventSubscriber<TEventInterface> For<TEvent>(Action<TEvent> handler) where TEvent : TEventInterface
        {
            ArgumentNullException.ThrowIfNull(handler);
            ObjectDisposedException.ThrowIf(_disposed, this);
            using (dispatcher._lock.EnterScope())
                _handlers = [.. _handlers, @event =>
                {
                    if (@event is TEvent matching) handler(matching);
                }];
            return this;
        }

        public void Deliver(TEventInterface @event)
        {
            foreach (var handler in Volatile.Read(ref _handlers))
            {
                // Disposed part-way through a dispatch (by an earlier handler): the rest is not delivered.
                if (_disposed) return;
                handler(@event);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            dispatcher.Unregister(this);
        }
    }
}
