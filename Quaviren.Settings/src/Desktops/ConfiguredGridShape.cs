using Quaviren.Geometry;

namespace Quaviren.Settings.Desktops;

/// <summary>
/// Holds the configured shape of the virtual-desktop grid.
/// </summary>
public sealed class ConfiguredGridShape
{
    /// <summary>The current grid's shape.</summary>
    public GridShape Current { get; }

    public ConfiguredGridShape(GridShape current) => Current = current;
}
