using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions.Stitched;

/// <summary>
/// The whole desktop is an atom: every window on it rides together and keeps its relations.
/// </summary>
public sealed class WholeDesktopDragUnit : DragUnit
{
    /// <summary>
    /// Ignores the grab monitor: every window on the desktop rides.
    /// </summary>
    public override IReadOnlyList<ManagedWindow> RidingFrom(Desktop desktop, Monitor grabMonitor) => desktop.Windows();

    public override bool RidesSubset => false;

    public override bool AllowsSwap => true;

    public override string Label => "desktop";
}
