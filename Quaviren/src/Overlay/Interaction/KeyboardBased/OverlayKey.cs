/*
 * Eight keys: the four arrows, Enter, Space, Backspace and Escape.
 */
namespace Quaviren.Overlay.Interaction.KeyboardBased;

internal enum OverlayKey
{
    Left,
    Right,
    Up,
    Down,
    Enter,
    Space,
    Backspace,
    Escape,
}
