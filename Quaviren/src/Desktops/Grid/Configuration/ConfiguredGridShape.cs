/*
 * Holds one grid shape, which DesktopGrid reads once at construction as its fixed shape.
 */
using Quaviren.Geometry;

namespace Quaviren.Desktops.Grid.Configuration;

public sealed class ConfiguredGridShape(GridShape current)
{
    public GridShape Current { get; } = current;
}
