/*
 * Puts each desktop's configured wallpaper back onto the Windows virtual desktops, matching
 * desktops to configured entries by their position in Windows' order, and logs how many it set.
 */
using Compze.Internals.Logging;
using Quaviren.Settings.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.Supervisor.Supervision;

internal static class ConfiguredWallpaperRestore
{
    private static readonly ILogger Log = CompzeLogger.For(typeof(ConfiguredWallpaperRestore));

    /// Hands every desktop its configured wallpaper back to Windows. Skipped on a Windows build that has no per-desktop wallpaper.
    public static void ToWindows(IVirtualDesktops desktops, VirtualDesktopCapabilities capabilities)
    {
        if (!capabilities.CanSetPerDesktopWallpaper)
        {
            Log.Info("Restore: skipped — this Windows build has no per-desktop wallpaper, so nothing was flattened to put back.");
            return;
        }

        var configuration = new DesktopGridConfiguration();
        var ids = desktops.OrderedDesktopIds();
        var restored = 0;
        for (var index = 0; index < ids.Count; index++)
        {
            // The entry is looked up by position, so the third desktop in Windows' order gets the
            // third configured wallpaper, whatever its id.
            var configured = configuration.WallpaperAt(index);
            // A null entry leaves that desktop's wallpaper untouched and keeps it out of the
            // logged count.
            if (configured is null)
            {
                continue;
            }
            desktops.SetWallpaper(ids[index], configured);
            restored++;
        }
        Log.Info($"Restore: handed {restored} configured per-desktop wallpaper(s) back to Windows.");
    }
}
