/*
 * Turns the reader's view readings into one desktop affinity per window, leaving out windows whose
 * view reports no desktop.
 */
using Quaviren.WindowsShellFacade.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Vanara.PInvoke;

namespace Quaviren.WindowsShellFacade.WindowHandles.ApplicationViews;

public sealed class DesktopAffinitySweep
{
    private readonly ApplicationViewReader _applicationViewReader;

    public DesktopAffinitySweep(ApplicationViewReader applicationViewReader)
    {
        _applicationViewReader = applicationViewReader;
    }

    public Dictionary<WindowHandle, DesktopAffinity> Read()
    {
        var readings = _applicationViewReader.ReadAll();

        var affinities = new Dictionary<WindowHandle, DesktopAffinity>(readings.Count);
        foreach (var reading in readings)
        {
            // A window with an empty id gets no entry at all rather than an affinity; if a window
            // appears twice, the later reading overwrites the earlier.
            if (reading.DesktopId != Guid.Empty)
                affinities[reading.Window] = AffinityOf(reading);
        }

        return affinities;
    }

    /// <summary>
    /// When FollowsEveryDesktopByBand holds, the desktop id is not consulted.
    /// </summary>
    private static DesktopAffinity AffinityOf(ApplicationViewReading reading)
    {
        if (reading.Window.FollowsEveryDesktopByBand())
            return DesktopAffinity.All;

        // The sentinel desktop id of a window shown on every desktop.
        return reading.DesktopId == WindowOnAllDesktops
            ? DesktopAffinity.All
            : DesktopAffinity.Specific(new DesktopId(reading.DesktopId));
    }

    internal static readonly Guid WindowOnAllDesktops = new("C2DDEA68-66F2-4CF9-8264-1BFD00FBBBAC");
}
