using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

/// <summary>
/// One completed desktop drag, already resolved from "a drop
/// happened" into its concrete meaning: which desktop the unit came
/// from, which one it landed on, and what the drag was carrying.
/// </summary>
public readonly record struct DesktopDrop(
    Desktop Source,
    Desktop Target,
    ScreenPoint GrabbedAt,
    ScreenPoint ReleasedAt,
    DragUnit Unit,
    bool Swap);
