using System;
using System.Collections.Generic;
using Quaviren.Desktops;
using Quaviren.Geometry.VirtualScreenSpace;

namespace Quaviren.Composition.Mirrors;

/// <summary>Shared monitor mirrors, keyed by desktop and monitor.</summary>
internal sealed class DesktopMonitorMirrorCache : IDisposable
{
    private readonly CompositionContentFactory _contentFactory;
    public CompositionContentFactory ContentFactory => _contentFactory;

    public DesktopMonitorMirrorCache(CompositionContentFactory contentFactory)
    {
        _contentFactory = contentFactory;
    }

    private readonly Dictionary<(DesktopId Desktop, Monitor Monitor), DesktopMonitorMirror> _mirrors = new();

    /// <summary>The shared mirror of a desktop monitor, created on first use.</summary>
    /// <param name="desktopMonitor">The monitor.</param>
    public DesktopMonitorMirror For(DesktopMonitor desktopMonitor)
    {
        (DesktopId desktop, Monitor monitor) key = (desktopMonitor.Desktop.Id, desktopMonitor.Monitor);
        // The mirror is made once per desktop and monitor; later calls with a new DesktopMonitor
        // for the same key return the first mirror.
        return _mirrors.TryGetValue(key, out DesktopMonitorMirror? mirror)
            ? mirror
            : _mirrors[key] = new DesktopMonitorMirror(_contentFactory, desktopMonitor);
    }

    /// <summary>Builds every mirror's device resources now by placing each, then deactivates them again.</summary>
    /// <param name="desktopMonitors">The monitors covered, across the desktops.</param>
    /// <param name="source">The bounds a live window's view is in, device pixels.</param>
    public void Warm(IReadOnlyList<DesktopMonitor> desktopMonitors, ScreenRect source)
    {
        foreach (DesktopMonitor desktopMonitor in desktopMonitors)
        {
            // Placing builds each mirror's composition content before it is needed.
            For(desktopMonitor).Place(source);
        }
        // Committed so the compositor sees the content before it is deactivated.
        App.CompositionDevice.Commit();
        foreach (DesktopMonitor desktopMonitor in desktopMonitors)
        {
            // Mirrors are looked up again, so they are the same cached instances just placed.
            For(desktopMonitor).Deactivate();
        }
        App.CompositionDevice.Commit();
    }

    public void Dispose() => Clear();

    private void Clear()
    {
        foreach (DesktopMonitorMirror desktopMonitorMirror in _mirrors.Values)
        {
            desktopMonitorMirror.Dispose();
        }
        // Mirrors are disposed first, then dropped, so later calls build fresh ones.
        _mirrors.Clear();
    }
}
