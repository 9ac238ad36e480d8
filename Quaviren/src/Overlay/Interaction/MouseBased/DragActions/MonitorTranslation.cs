using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

/// <summary>
/// Carries a window from one monitor to another so it keeps its place: its position relative to the
/// source monitor's work area becomes the same relative position in the destination's work area. The
/// window keeps its size where it fits, and is kept inside the destination work area.
/// </summary>
internal readonly struct MonitorTranslation(Monitor from, Monitor to)
{
    private readonly Monitor _from = from;
    private readonly Monitor _to = to;

    public bool SameMonitor => _from == _to;

    /// <summary>
    /// From a 1920×1040 work area at 0,0 to a 1280×976 one at 1920,0, a 600×400 window at (660, 320)
    /// lands at (1920 + 340, 288): the same fraction of the free space on each axis.
    /// </summary>
    public ScreenRect Reposition(ScreenRect window)
    {
        if (SameMonitor) return window;
        var source = _from.WorkArea;
        var destination = _to.WorkArea;
        var size = new ScreenSize(Math.Min(window.Width, destination.Width), Math.Min(window.Height, destination.Height));
        var left = destination.Left + FractionOfFreeSpace(window.Left - source.Left, source.Width - window.Width) * (destination.Width - size.Width);
        var top = destination.Top + FractionOfFreeSpace(window.Top - source.Top, source.Height - window.Height) * (destination.Height - size.Height);
        return new ScreenRect(new ScreenPoint(left, top), size).ClampWithin(destination);
    }

    /// <summary>
    /// Where the window sits within the room its monitor leaves it, 0 at the near edge and 1 at the
    /// far one; a window with no room to move counts as centred.
    /// </summary>
    private static double FractionOfFreeSpace(double offset, double freeSpace) =>
        freeSpace > 0 ? Math.Clamp(offset / freeSpace, 0, 1) : 0.5;
}
