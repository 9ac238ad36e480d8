/*
 * Tracks which mouse button the overlay host window holds capture for, and tells a capture change
 * caused by its own take or release apart from one made by another window.
 */
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.WindowClientAreaSpace;
using Quaviren.Overlay.Composition;
using Quaviren.Overlay.Interaction.MouseBased.DragActions;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.PerMonitor;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.Stitched;
using Quaviren.Settings;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsSubstrate.Abstractions;

namespace Quaviren.Overlay.Interaction.MouseBased;

// who owns the mouse capture: we take it on press and back off the moment another window takes it from us
internal sealed class MouseGestureCapture(OverlayHostWindow overlayHostWindow)
{
    private readonly OverlayHostWindow _overlayHostWindow = overlayHostWindow;

    /// <summary>
    /// Null when no capture is held or after it was stolen.
    /// </summary>
    public MouseButton? HeldFor { get; private set; }
    private bool        _changingItOurselves;

    public void TakeFor(MouseButton button)
    {
        HeldFor = button;
        ChangeOurselves(_overlayHostWindow.CaptureMouse);
    }

    public void ReleaseIfHeld(MouseButton button)
    {
        // A release for a different button is ignored; holding for Left, ReleaseIfHeld(Right)
        // changes nothing.
        if (HeldFor != button) return;
        HeldFor = null;
        ChangeOurselves(_overlayHostWindow.ReleaseMouse);
    }

    /// <summary>
    /// Returns false while one of this class's own capture calls is running; otherwise it forgets
    /// the held button and reports the change as stolen.
    /// </summary>
    public bool WasStolen()
    {
        if (_changingItOurselves) return false;
        HeldFor = null;
        return true;
    }

    /// <summary>
    /// The finally clears the flag even if the call throws, so later changes from other windows are
    /// still seen as stolen.
    /// </summary>
    private void ChangeOurselves(Action change)
    {
        _changingItOurselves = true;
        try { change(); }
        finally { _changingItOurselves = false; }
    }
}
