using Compze.Abstractions.Tessaging.Public;

namespace Quaviren.WindowsSubstrate.Abstractions.Events.Displays;

// Primitive vocabulary for monitor facts — only what a consumer dispatches on.
// Defined here so any display sensor speaks the same language.
public interface IDisplayEvent : ITevent
{
    public interface ConfigurationChanged : IDisplayEvent;
}

// Grow by adding interfaces alongside implementations without touching consumers
// (e.g. adapter or monitor added/removed, individual switch). Today: a change to
// the monitor configuration — a collective switch of what is on and where.
public abstract class DisplayEvent : IDisplayEvent
{
    /// <summary>
    /// No details are carried. A consumer must re-read the whole monitor layout, since any part of
    /// it may have changed.
    /// </summary>
    public sealed class ConfigurationChanged : DisplayEvent, IDisplayEvent.ConfigurationChanged;
}
