using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

internal sealed partial class DropPlan
{
    /// <summary>
    /// How far the drop carries the outgoing windows: from the monitor the grab began on to the one
    /// the release landed on, when they are gathered there; nothing otherwise. The swapped-back
    /// windows are carried the opposite way.
    /// </summary>
    private ScreenOffset SettleDisplacement =>
        GathersOntoDestinationMonitor
            ? _dragEndedAtMonitor.Bounds.TopLeft - _dragStartedAtMonitor.Bounds.TopLeft
            : default;
}
