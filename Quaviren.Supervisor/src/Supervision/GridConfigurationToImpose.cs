/*
 * Builds the desktop list to impose on a grid of a given capacity, one entry per slot.
 */
using Quaviren.Settings.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.Supervisor.Supervision;

internal sealed class GridConfigurationToImpose
{
    public IReadOnlyList<ConfiguredDesktop> Desktops { get; }

    private GridConfigurationToImpose(IReadOnlyList<ConfiguredDesktop> desktops)
    {
        Desktops = desktops;
    }

    /// <summary>
    /// Each slot takes the saved entry, else the live desktop's name and wallpaper, else a blank
    /// entry; capacity 4 with two saved and three live gives saved, saved, live[2], blank.
    /// </summary>
    public static GridConfigurationToImpose For(int capacity, IReadOnlyList<ConfiguredDesktop> saved, IReadOnlyList<ObservedDesktop> live)
    {
        return new GridConfigurationToImpose(Enumerable.Range(0, capacity).Select(position =>
            position < saved.Count ? saved[position] :
            position < live.Count ? new ConfiguredDesktop(live[position].Name, live[position].Wallpaper) :
            new ConfiguredDesktop("", null)
        ).ToList());
    }
}
