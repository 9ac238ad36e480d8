using Compze.Abstractions.Tessaging.Public;

namespace Quaviren.WindowsSubstrate.Abstractions.Events.MachineBackgrounds;

// Primitive vocabulary for the machine background: the Windows wallpaper shared by every
// desktop, distinct from per-desktop wallpapers.
public interface IMachineBackgroundEvent : ITevent
{
    public interface Changed : IMachineBackgroundEvent;
}

// No identity. The machine background is singular, so the event names a fact
// and carries no desktop — the opposite of a per-desktop event.
public abstract class MachineBackgroundEvent : IMachineBackgroundEvent
{
    /// <summary>
    /// A parameterless marker: a consumer learns only that the background changed and must read its
    /// new state.
    /// </summary>
    public sealed class Changed : MachineBackgroundEvent, IMachineBackgroundEvent.Changed;
}
