using Quaviren.WindowsShellFacade.Windows.Universal.Resizable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowManagement;

internal sealed partial class AltWinWindowGestures
{
    /// <summary>
    /// Arms a middle click on the window under the cursor; it fires, and the release is swallowed,
    /// when the middle button comes back up.
    /// </summary>
    private bool ArmMiddleClick(ScreenPoint cursor)
    {
        if (GestureTargetAt(cursor) is not { } window)
            return false;

        _middleClick.Arm(MiddleClickAction.For(window));
        // A click spoils the Alt+Win tap, so letting go of the chord afterwards summons no picker.
        _tap.MarkUsedByMouse();
        return true;
    }

    /// <summary>
    /// One wheel notch away from the user grows the window under the cursor one step (minimized to
    /// restored to maximized); one towards the user shrinks it. The notch is swallowed.
    /// </summary>
    private bool TryStepSize(ScreenPoint cursor, bool grow)
    {
        if (GestureTargetAt(cursor) is not { } window)
            return false;

        _tap.MarkUsedByMouse();
        Defer(() =>
        {
            if (grow) window.Grow();
            else window.Shrink();
        });
        return true;
    }
}
