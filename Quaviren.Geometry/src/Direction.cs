/*
 * Lists four directions, two horizontal and two vertical.
 */
namespace Quaviren.Geometry;

public enum Direction
{
    Left,
    Right,
    Up,
    Down
}
