/*
 * Low-level keyboard and mouse hooks: each install takes the InputHookThread that delivers events
 * and a callback returning a bool per event, and gives back an IDisposable.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.Input;

public interface ILowLevelInputHooks
{
    IDisposable InstallKeyboardHook(InputHookThread deliveryThread, Func<RawKeyStroke, bool> onStroke);

    IDisposable InstallMouseHook(InputHookThread deliveryThread, Func<MouseEvent, bool> onEvent);
}

public enum MouseAction
{
    Moved,
    LeftButtonPressed,
    LeftButtonReleased,
    RightButtonPressed,
    RightButtonReleased,
    MiddleButtonPressed,
    MiddleButtonReleased,
    WheelForward,
    WheelBack,
}
