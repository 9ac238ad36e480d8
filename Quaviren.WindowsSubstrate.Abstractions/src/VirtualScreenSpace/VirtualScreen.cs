using System;
using System.Collections.Generic;
using System.Linq;
using Quaviren.Foundation.Infrastructure;

namespace Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

/// <summary>
/// The (combined) virtual screen space of the shell: its bounding rectangle and every monitor's own rectangle, with the geometric queries the rest of the shell asks of it (<see cref="CoveredCore"/>, <see cref="MonitorAt"/>, <see cref="MonitorOf"/>, <see cref="PrimaryMonitor"/>).
/// Exposed as an ambient value (via <see cref="InstallForProcess"/> / <see cref="InstallForCurrentTestContext"/>). This type is pure geometry over already-known values; no P/Invoke, no Win32 state.
/// </summary>
public sealed class VirtualScreen
{
    public VirtualScreen(ScreenRect bounds, IReadOnlyList<Monitor> monitors) =>(Bounds, Monitors) = (bounds, monitors);

    /// <summary>The virtual rectangle.</summary>
    public ScreenRect Bounds { get; }

    /// <summary>Every monitor here.</summary>
    public IReadOnlyList<Monitor> Monitors { get; }

    /// <summary>The intersection of all monitors' own rectangles. Along an axis where the monitors' rectangles don't overlap, the edges of <see cref="Bounds"/> are used instead.</summary>
    public ScreenRect CoveredCore
    {
        get
        {
            // The largest Top and the smallest Bottom (and likewise Left and Right) are the
            // edges of the common intersection. With an empty monitor list, Max and Min throw.
            double intersectionTop = Monitors.Max(m => m.Bounds.Top), intersectionBottom = Monitors.Min(m => m.Bounds.Bottom), intersectionLeft = Monitors.Max(m => m.Bounds.Left), intersectionRight = Monitors.Min(m => m.Bounds.Right);
            bool yOverlaps = intersectionTop < intersectionBottom, xOverlaps = intersectionLeft < intersectionRight;
            // Each axis falls back on its own. Example: monitors at x 0–1920 and 1920–3840, both y
            // 0–1080, overlap in y only, so the result is y 0–1080 and x taken from Bounds.
            double top = yOverlaps ? intersectionTop : Bounds.Top, bottom = yOverlaps ? intersectionBottom : Bounds.Bottom, left = xOverlaps ? intersectionLeft : Bounds.Left, right = xOverlaps ? intersectionRight : Bounds.Right;
            return ScreenRect.FromEdges(left, top, right, bottom);
        }
    }

    /// <summary>The primary (main) monitor.</summary>
    public Monitor PrimaryMonitor => Monitors.First(monitor => monitor.IsPrimary);

    /// <summary>The monitor containing a point — the one whose Bounds contain it if any, else the one the point is closest to.</summary>
    public Monitor MonitorAt(ScreenPoint p)
    {
        foreach (Monitor mon in Monitors)
            if (mon.Bounds.Contains(p)) return mon;
        // A point outside every monitor, such as one in a gap between monitors of different
        // heights, still maps to a monitor. Ties go to the first in list order.
        return Monitors.MinBy(m => m.Bounds.SquaredDistanceTo(p)); // the gap case — closest monitor
    }

    /// <summary>The monitor for a given rectangle — the one overlapping it by the largest area if any does, else the one whose bounds are closest to the rectangle's center.</summary>
    public Monitor MonitorOf(ScreenRect window)
    {
        Monitor bestOverlap = Monitors.MaxBy(m => m.Bounds.IntersectionArea(window));
        // MaxBy returns a monitor even when every overlap is zero, so its area is checked again
        // before trusting it.
        if (bestOverlap.Bounds.IntersectionArea(window) > 0) return bestOverlap;
        // A rectangle touching no monitor is placed by its center alone, so its size has no effect
        // here.
        return Monitors.MinBy(m => m.Bounds.SquaredDistanceTo(window.Center)); // the screen-edge gap case
    }

    /// <summary>The ambient virtual screen.</summary>
    public static VirtualScreen Current => Ambient.Current;

    /// <summary>Installs the process-wide virtual screen.</summary>
    public static IDisposable InstallForProcess(VirtualScreen virtualScreen) => Ambient.InstallForProcess(virtualScreen);

    /// <summary>Installs a virtual screen for the current test context.</summary>
    public static IDisposable InstallForCurrentTestContext(VirtualScreen virtualScreen) => Ambient.InstallForCurrentTestContext(virtualScreen);

    private static readonly AmbientInstance<VirtualScreen> Ambient = new("VirtualScreen");
}
