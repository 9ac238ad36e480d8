using Compze.Contracts;
using Compze.Internals.Logging;
using Quaviren.Foundation.COM;
using Quaviren.Foundation.Infrastructure;
using Quaviren.Geometry;
using Quaviren.Settings;
using Quaviren.Settings.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using System;

namespace Quaviren.Supervisor.Supervision;

/// Stands the persisted grid's configuration — how many desktops, and each one's name — up onto the virtual desktops Windows actually holds.
[AntiCorruptionLayer]
internal static class ConfiguredGridImposition
{
    private static readonly ILogger Log = CompzeLogger.For(typeof(ConfiguredGridImposition));

    /// Brings the virtual desktops to the configured grid's count, names and machine background, and reports the configuration now in place
    /// (whose names count only where <paramref name="capabilities"/> let them be written).
    public static ImposedDesktopConfiguration ToWindows(IVirtualDesktops desktops, IApartmentThread virtualDesktopApartment, IMachineBackgroundSystem machineBackground, VirtualDesktopCapabilities capabilities)
    {
        var grid = DesktopGridConfiguration.Load();
        var capacity = ConfiguredCapacity();

        // The persisted grid is rewritten to the computed target before imposing, so storage and
        // Windows end up matching.
        var target = GridConfigurationToImpose.For(capacity, grid.Desktops, desktops.ObserveDesktops());
        grid.ReplaceAll(target.Desktops);

        Impose(desktops, target, grid, virtualDesktopApartment, machineBackground);

        // After Impose, Windows must hold exactly the configured number of desktops.
        TAssertions.True(PipeAssert._assert(desktops.OrderedDesktopIds().Count == capacity, "desktops.OrderedDesktopIds().Count == capacity"));
        Log.Info($"Imposed configuration onto {capacity} desktop(s).");

        return new ImposedDesktopConfiguration(target.Desktops, capabilities);
    }

    private static int ConfiguredCapacity()
    {
        var settings = SettingsStore.Load();
        return new GridShape(settings.Rows, settings.Columns).DesktopCount;
    }

    private static void Impose(IVirtualDesktops desktops, GridConfigurationToImpose target, DesktopGridConfiguration configuration, IApartmentThread virtualDesktopApartment, IMachineBackgroundSystem machineBackground)
    {
        // Surplus desktops are removed from the end, so leading desktops keep their positions.
        for (var excess = desktops.OrderedDesktopIds().Count - target.Desktops.Count; excess > 0; excess--)
        {
            // The list is re-read on each pass because each Remove changes it.
            desktops.Remove(desktops.OrderedDesktopIds()[^1]);
        }

        for (var missing = target.Desktops.Count - desktops.OrderedDesktopIds().Count; missing > 0; missing--)
        {
            desktops.Create();
        }

        // The configured machine background is applied on the virtual-desktop apartment.
        virtualDesktopApartment.Run(() => ImposeMachineBackground(configuration, machineBackground));

        // Renaming happens after the count is fixed, so observed and target line up index for
        // index. Only names that differ ordinally are renamed.
        var observed = desktops.ObserveDesktops();
        for (var index = 0; index < observed.Count; index++)
        {
            if (!string.Equals(observed[index].Name, target.Desktops[index].Name, StringComparison.Ordinal))
            {
                desktops.Rename(observed[index].Id, target.Desktops[index].Name);
            }
        }
    }

    /// Without a recorded machine background Windows' own is left alone; otherwise the colour or picture mode is entered first, then the fit is set.
    private static void ImposeMachineBackground(DesktopGridConfiguration configuration, IMachineBackgroundSystem machineBackground)
    {
        if (configuration.MachineBackground is not { } background)
        {
            return;
        }

        if (background.Mode == BackgroundMode.SolidColour)
        {
            machineBackground.EnterSolidColourMode(background.Colour);
        }
        else
        {
            // Picture mode is entered with null, and the fit below is applied in either mode.
            machineBackground.EnterPictureMode(null);
        }

        machineBackground.SetFit(background.Fit);
    }
}
