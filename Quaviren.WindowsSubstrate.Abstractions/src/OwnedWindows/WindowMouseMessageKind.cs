/*
 * Mouse message kinds for owned windows: presses and releases of three buttons, wheel direction,
 * movement and capture changes.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;

public enum WindowMouseMessageKind
{
    LeftButtonDown,

    LeftButtonUp,

    RightButtonDown,

    RightButtonUp,

    MiddleButtonDown,

    MiddleButtonUp,

    WheelForward,

    WheelBack,

    MouseMove,

    CaptureChanged
}
