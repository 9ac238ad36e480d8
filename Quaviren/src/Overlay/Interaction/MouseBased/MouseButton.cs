/*
 * Two mouse buttons, left and right, with no others listed.
 */
namespace Quaviren.Overlay.Interaction.MouseBased;

public enum MouseButton
{
    Left,
    Right,
}
