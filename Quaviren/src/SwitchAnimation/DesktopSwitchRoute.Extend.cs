using Quaviren.Geometry;

namespace Quaviren.SwitchAnimation;

internal sealed partial class DesktopSwitchRoute
{
    /// <summary>
    /// Moves the target one step in <paramref name="direction"/> on the grid. At an edge it wraps
    /// when <paramref name="wrap"/> is set; otherwise the target stays and the answer is false.
    /// </summary>
    public bool Extend(Direction direction, bool wrap)
    {
        var next = _grid.Neighbor(Target, direction, wrap);
        if (next == Target) return false;
        Target = next;
        return true;
    }
}
