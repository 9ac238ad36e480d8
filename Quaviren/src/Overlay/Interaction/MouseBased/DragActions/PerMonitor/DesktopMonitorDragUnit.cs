using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions.PerMonitor;

/// <summary>
/// A monitor's panel rides: only its own windows move, the rest of the desktop stays.
/// </summary>
public sealed class DesktopMonitorDragUnit : DragUnit
{
    /// <summary>
    /// Only windows on the grabbed monitor's panel ride; the rest of the desktop is untouched.
    /// </summary>
    public override IReadOnlyList<ManagedWindow> RidingFrom(Desktop desktop, Monitor grabMonitor) => desktop.PanelOn(grabMonitor);

    /// <summary>
    /// True, so a cross-monitor release gathers the panel's windows onto the release monitor.
    /// </summary>
    public override bool RidesSubset => true;

    /// A panel may swap with its twin, unlike a single window - which is why this is a
    /// property of the drag unit.
    public override bool AllowsSwap => true;

    public override string Label => "panel";
}
