using Quaviren.Settings;
using Quaviren.Settings.Desktops;
using Quaviren.Geometry;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.Supervisor.SettingsEditor;

internal sealed record DesktopBackgroundsSeed(
    IReadOnlyList<ConfiguredDesktop> ConfiguredDesktops,
    MachineBackground? ConfiguredMachineBackground,
    MachineBackground LiveMachineBackground,
    IReadOnlyList<PreviewedDesktop> Desktops,
    int Columns)
{
    // Read when the editor opens: the saved desktop configuration, the
    // machine wallpaper currently in use and the live desktop order.
    internal static DesktopBackgroundsSeed FromSavedConfiguration(
        IVirtualDesktops desktops, IMachineBackgroundSystem machineBackground)
    {
        var grid = DesktopGridConfiguration.Load();
        var ids = desktops.OrderedDesktopIds();
        // If this id matches none of the ordered ids, no previewed desktop is marked current.
        var current = desktops.CurrentDesktopId();
        var appSettings = SettingsStore.Load();
        // Desktops keep the live order and are numbered from 1, so three ids give 1, 2, 3. Columns
        // come from GridShape's Cols, not straight from the saved setting.
        return new DesktopBackgroundsSeed(
            grid.Desktops,
            grid.MachineBackground,
            machineBackground.ReadMachineWallpaper().Background!,
            [
                .. ids.Select((id, position) => new PreviewedDesktop(position + 1, id == current)),
            ],
            new GridShape(appSettings.Rows, appSettings.Columns).Cols);
    }
}

// Number is the desktop's 1-based position in the live desktop order.
internal readonly record struct PreviewedDesktop(int Number, bool IsCurrent);
