/*
 * Immutable key event: a virtual key code, four modifier flags and a press flag, compared by
 * value.
 */
namespace Quaviren.Input.Hooks;

public readonly record struct KeyStroke(
    int VirtualKey,
    bool Ctrl,
    bool Alt,
    bool Shift,
    bool Win,
    bool IsPress
);
