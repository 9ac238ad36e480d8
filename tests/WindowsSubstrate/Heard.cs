using System.Collections.Concurrent;
using Compze.Abstractions.Tessaging.Public;
using Quaviren.Events;

namespace Quaviren.Tests.WindowsSubstrate;

/// <summary>
/// The events of one kind published on a bus from its creation on, in order, whatever thread publishes them;
/// <see cref="Next{TEvent}"/> waits for the next one that matches.
/// </summary>
internal sealed class Heard<TEvent> : IDisposable where TEvent : ITevent
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

    private readonly BlockingCollection<TEvent> _events = [];
    private readonly IDisposable _subscription;

    public Heard(EventBus bus) => _subscription = bus.Subscribe().For<TEvent>(_events.Add);

    /// <summary>Skips the events before the first <typeparamref name="TNext"/> that matches, and fails after five seconds without one.</summary>
    public TNext Next<TNext>(Func<TNext, bool>? matches = null) where TNext : TEvent => (TNext)Until(matches)[^1];

    /// <summary>Takes the events up to and including the first <typeparamref name="TNext"/> that matches.</summary>
    public IReadOnlyList<TEvent> Until<TNext>(Func<TNext, bool>? matches = null) where TNext : TEvent
    {
        var deadline = DateTime.UtcNow + Patience;
        List<TEvent> taken = [];
        while (_events.TryTake(out var heard, Remaining(deadline)))
        {
            taken.Add(heard);
            if (heard is TNext next && (matches?.Invoke(next) ?? true)) return taken;
        }
        throw new TimeoutException($"No {typeof(TNext).Name} was published within {Patience.TotalSeconds} seconds.");
    }

    /// <summary>What was published and not yet taken, without waiting.</summary>
    public IReadOnlyList<TEvent> Rest()
    {
        List<TEvent> rest = [];
        while (_events.TryTake(out var heard)) rest.Add(heard);
        return rest;
    }

    public void Dispose() => _subscription.Dispose();

    private static TimeSpan Remaining(DateTime deadline) => deadline > DateTime.UtcNow ? deadline - DateTime.UtcNow : TimeSpan.Zero;
}
