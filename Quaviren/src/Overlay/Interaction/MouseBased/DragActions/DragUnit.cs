/*
 * Describes what a drag moves: the windows riding from a desktop for the grabbed monitor, whether
 * only a subset rides, swap permission, and a label.
 */
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

public abstract class DragUnit
{
    public abstract IReadOnlyList<ManagedWindow> RidingFrom(Desktop desktop, Monitor grabMonitor);
    public abstract bool RidesSubset { get; }
    public abstract bool AllowsSwap { get; }
    public abstract string Label { get; }
}
