using System.Collections.Generic;
using Quaviren.Geometry.VirtualScreenSpace;

namespace Quaviren.Overlay.Individual;

/// <summary>
/// One physical monitor's column of desktop panels, EMPTY
/// panels included.
/// </summary>
internal sealed class MonitorGrid
{
    private readonly Monitor _monitor;
    /// <summary>
    /// Ordered per desktop, one entry for every desktop even where this monitor shows no windows.
    /// </summary>
    private readonly IReadOnlyList<DesktopMonitorPreview> _previews;

    public MonitorGrid(Monitor monitor, IReadOnlyList<DesktopMonitorPreview> previews)
    {
        _monitor = monitor;
        _previews = previews;
    }

    public IReadOnlyList<DesktopMonitorPreview> Previews => _previews;
}
