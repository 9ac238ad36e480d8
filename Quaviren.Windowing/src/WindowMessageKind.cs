/*
 * Lists the five event kinds that WindowMessage.From can produce from raw messages.
 */
namespace Quaviren.Windowing;

public enum WindowMessageKind
{
    LeftButtonDown,
    LeftButtonUp,
    RightButtonUp,
    MouseMove,
    CaptureChanged,
};
