/*
 * Names the placement a window can be in, as reported by window events.
 */
namespace Quaviren.Events;

public enum WindowPlacementState
{
    Normal,
    Minimized,
    Maximized,
    Arranged
}
