using System.Collections.Generic;
using Quaviren.Desktops;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;

namespace Quaviren.Overlay.Interaction;

/// <summary>
/// Move EVERY window of the desktop (ALT super-drag):
/// wholesale-move — every window, not a slice. Swap stays open: swapping
/// exchanges two whole arrangements, and this is one.
/// </summary>
public sealed class WholeDesktopDrag : DragUnit
{
    /// <summary>
    /// Ignores the grab monitor, since every monitor's windows ride together.
    /// </summary>
    public override IReadOnlyList<ManagedWindow> RidingFrom(Desktop desktop,
        Monitor grabMonitor, VirtualScreen screen) => desktop.Windows();

    /// <summary>
    /// False marks a wholesale move, unlike the two panel-slice units.
    /// </summary>
    public override bool RidesSubset => false;

    public override bool AllowsSwap => true;

    public override string Label => "desktop";
}
