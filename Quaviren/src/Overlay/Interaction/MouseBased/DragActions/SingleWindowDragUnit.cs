/*
 * A drag unit whose riding windows are always the list passed to its constructor, whatever desktop
 * or grab monitor is asked, and which never allows a swap.
 */
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

public sealed class SingleWindowDragUnit : DragUnit
{
    private readonly IReadOnlyList<ManagedWindow> _ownerGroup;

    public SingleWindowDragUnit(IReadOnlyList<ManagedWindow> ownerGroup)
    {
        _ownerGroup = ownerGroup;
    }

    public override IReadOnlyList<ManagedWindow> RidingFrom(Desktop desktop, Monitor grabMonitor) => _ownerGroup;

    /// <summary>
    /// Being a subset, a grab starts a ride rather than a lift, and a release on another monitor
    /// gathers these windows onto it.
    /// </summary>
    public override bool RidesSubset => true;

    public override bool AllowsSwap => false;

    public override string Label => "window";
}
