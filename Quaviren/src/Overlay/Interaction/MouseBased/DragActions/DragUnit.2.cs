using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

public abstract class DragUnit
{
    /// <summary>
    /// The grab monitor matters only to units that ride a subset of the desktop; others may ignore
    /// it.
    /// </summary>
    public abstract IReadOnlyList<ManagedWindow> RidingFrom(Desktop desktop, Monitor grabMonitor);

    /// Whether only part of the desktop rides. The whole desktop is an atom and rides whole.
    public abstract bool RidesSubset { get; }

    /// Whether a release may swap the two sides - purely a matter of the unit's atomicity.
    /// A whole-desktop or panel release may swap; a single window's may not.
    public abstract bool AllowsSwap { get; }

    /// <summary>
    /// Short name of the unit, one of "desktop", "panel" or "window" in the units shown.
    /// </summary>
    public abstract string Label { get; }
}
