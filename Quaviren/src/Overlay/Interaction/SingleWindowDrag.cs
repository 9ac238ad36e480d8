using System.Collections.Generic;
using Quaviren.Desktops;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;

namespace Quaviren.Overlay.Interaction;

/// <summary>
/// Move ONE window plus its <b>owner group</b> — alt-drag: the "small
/// movement" handle; the rest of the panel does not move. It is a
/// subset-ride, and it forbids Ctrl-swap: swapping is a whole-panel
/// exchange, and moving one window is not one.
/// </summary>
public sealed class SingleWindowDrag : DragUnit
{
    private readonly IReadOnlyList<ManagedWindow> _ownerGroup;

    /// <summary>
    /// The group is computed by the caller at drag begin and held as given, so later window changes
    /// on the desktop do not alter what rides.
    /// </summary>
    public SingleWindowDrag(IReadOnlyList<ManagedWindow> ownerGroup)
    {
        _ownerGroup = ownerGroup;
    }

    /// <summary>
    /// Ignores the desktop, monitor and screen: the owner group latched at construction always
    /// rides, whatever panel it was grabbed from.
    /// </summary>
    public override IReadOnlyList<ManagedWindow> RidingFrom(Desktop desktop,
        Monitor grabMonitor, VirtualScreen screen) => _ownerGroup;

    public override bool RidesSubset => true;

    /// <summary>
    /// Swapping one window against a whole panel has no meaning, so Ctrl is ignored for this unit.
    /// </summary>
    public override bool AllowsSwap => false;

    public override string Label => "window";
}
