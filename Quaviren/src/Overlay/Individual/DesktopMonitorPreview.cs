using Quaviren.Composition;
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Input;
using Quaviren.Windowing;

namespace Quaviren.Overlay.Individual;

/// <summary>
/// One individual-overlay panel — ONE desktop's ONE monitor.
/// Complete geometric identity: a desktop × monitor SLOT (its
/// <see cref="Surface" />), which may be empty. The renderable and the
/// identity are SEPARATE: <see cref="DesktopRegionPreview" /> is the
/// renderable any desktop's monitor panel is, and this binds the current
/// desktop's. It owns only interaction (which window's grabbing), not
/// rendering.
/// </summary>
internal sealed class DesktopMonitorPreview : DesktopRegionPreview
{
    /// <summary>
    /// The visual gets the monitor's bounds as its clip region and the desktop × monitor pair as
    /// its mirror key, so each panel shows only that monitor's part of the desktop; an empty slot
    /// still builds a panel.
    /// </summary>
    public DesktopMonitorPreview(DesktopMonitorMirrorCache cache,
        Desktop desktop, Monitor monitor, double cornerRadius)
        : base(new DesktopRegionVisual(cache, monitor.Bounds,
                new DesktopMonitor(desktop, monitor),
                desktop.IsCurrent, cornerRadius, desktop.Label.Caption),
            desktop, monitor.Bounds)
    {
    }
}
