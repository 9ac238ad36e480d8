using Quaviren.Settings.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

namespace Quaviren.Supervisor.SettingsEditor;

/// <summary>
/// Keeps the desktops and the machine background as the settings editor left them on OK.
/// </summary>
/// <param name="machineBackground">The background to impose, or null for none (a mode Quaviren cannot impose).</param>
/// <param name="desktops">Each desktop's name and wallpaper, in grid order.</param>
internal delegate void PersistDesktopConfiguration(MachineBackground? machineBackground, IReadOnlyList<ConfiguredDesktop> desktops);

internal static class SavedDesktopConfiguration
{
    /// <summary>Writes them to the active profile's desktop-grid.json, leaving the file alone when nothing
    /// changed.</summary>
    public static void Persist(MachineBackground? machineBackground, IReadOnlyList<ConfiguredDesktop> desktops) =>
        DesktopGridConfiguration.Load().Replace(machineBackground, desktops);
}
