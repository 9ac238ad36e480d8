using System.Collections.Generic;
using Quaviren.Desktops;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;

namespace Quaviren.Overlay.Interaction;

/// <summary>
/// Drag the <b>monitor's</b> windows — the panel the cursor landed in, at
/// that monitor's own corner of the desktop. Plain grab only.
/// </summary>
public sealed class MonitorPanelDrag : DragUnit
{
    /// <summary>
    /// Only windows this monitor's panel shows ride; the rest of the desktop stays where it is.
    /// </summary>
    public override IReadOnlyList<ManagedWindow> RidingFrom(Desktop desktop,
        Monitor grabMonitor, VirtualScreen screen)
        => desktop.WindowsOn(grabMonitor, screen);

    public override bool RidesSubset => true;

    /// <summary>
    /// Ctrl-swap exchanges this panel's windows with the target panel's, so it stays open.
    /// </summary>
    public override bool AllowsSwap => true;

    public override string Label => "panel";
}
