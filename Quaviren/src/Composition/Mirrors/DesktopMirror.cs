using System.Collections.Generic;
using System.Linq;
using Quaviren.Desktops;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;

namespace Quaviren.Composition.Mirrors;

/// <summary>The composition that draws a mirrored desktop, built of the composition that draws each monitor.</summary>
internal sealed class DesktopMirror
{
    /// <summary>The mirrored desktop this draws.</summary>
    public Desktop Desktop { get; }

    /// <summary>
    /// One mirror per monitor of the desktop, in the desktop's monitor order, shared through the
    /// cache.
    /// </summary>
    public IReadOnlyList<DesktopMonitorMirror> MonitorMirrors { get; }

    public DesktopMirror(Desktop desktop, DesktopMonitorMirrorCache cache)
    {
        Desktop = desktop;
        // The cache returns the same mirror for the same desktop and monitor, so other holders of
        // that mirror see the changes made here.
        MonitorMirrors = desktop.Monitors.Select(cache.For).ToList();
    }

    /// <summary>Updates where the desktop's parts belong in a window's view.</summary>
    /// <param name="parentViewBounds">The window's bounds, device pixels.</param>
    public void Place(ScreenRect parentViewBounds)
    {
        foreach (DesktopMonitorMirror monitorMirror in MonitorMirrors)
        {
            // Placing also refreshes each monitor's taskbar, windows and live wallpaper.
            monitorMirror.Place(parentViewBounds);
        }
    }

    /// <summary>Shows these windows on each monitor.</summary>
    /// <param name="windows">The mirrored windows, top first.</param>
    public void ShowWindows(IReadOnlyList<Window> windows)
    {
        foreach (DesktopMonitorMirror monitorMirror in MonitorMirrors)
        {
            monitorMirror.ShowWindows(windows);
        }
    }

    /// <summary>Paints the desktop's wallpaper on each monitor at the given surface scale.</summary>
    /// <param name="scaleX">The surface's pixels per device pixel across.</param>
    /// <param name="scaleY">The surface's pixels per device pixel down.</param>
    public void ShowWallpaper(double scaleX, double scaleY)
    {
        foreach (DesktopMonitorMirror monitorMirror in MonitorMirrors)
        {
            // Each monitor skips the repaint when its background and surface size are unchanged.
            monitorMirror.ShowWallpaper(scaleX, scaleY);
        }
    }

    /// <summary>Stops drawing on each monitor.</summary>
    public void Deactivate()
    {
        foreach (DesktopMonitorMirror monitorMirror in MonitorMirrors)
        {
            monitorMirror.Deactivate();
        }
    }
}
