using System;
using Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

public sealed class WindowsWallpaperHijacker : IWallpaperDisplayTakeover {
    // Tried in order; the first layout whose markers all match is mounted.
    // Keep new/rarer layouts at the front and the most common one last as a
    // fallback — this list is expected to grow as new Windows desktop layouts
    // show up in the wild.
    private static readonly DesktopWallpaperLayout[] KnownLayouts = [
        new RaisedDesktopWallpaperLayout(),
        new ClassicDesktopWallpaperLayout(),
    ];

    /// <summary>
    /// Attempts to mount a wallpaper takeover onto the current desktop, trying
    /// every known Windows wallpaper-host layout in turn.
    /// </summary>
    public WallpaperMountAttempt TryMount(HWND contentWindow,
            Action<string>? diagnostics = null) {
        var content = new WallpaperContentWindow(contentWindow);
        // Every layout is tested against this one Progman snapshot, so a missing Progman ends the
        // attempt before any layout is checked.
        ProgramManagerWindow progman = ProgramManagerWindow.Current();
        if (!progman.Found) {
            return new WallpaperMountAttempt.UnsupportedDesktop(
                "The desktop's Program Manager (Progman) window was not found, so " +
                "there is nothing to attach a wallpaper to.");
        }

        // The first layout that recognizes Progman decides the outcome; later layouts are never
        // tried, even if mounting under it fails.
        foreach (DesktopWallpaperLayout layout in KnownLayouts) {
            // A layout that does not match is skipped, so only a desktop that matches none of them
            // reaches the final refusal.
            if (!layout.Recognizes(progman)) continue;

            WallpaperMount? mount = WallpaperMount.TryCreate(progman, layout, content, diagnostics);
            if (mount == null) {
                // The layout matched on structure but its host window never
                // materialized into something openable/verifiable — refuse this
                // build outright rather than render into an unverified surface,
                // the same way an unrecognized layout is refused up front.
                return new WallpaperMountAttempt.UnsupportedDesktop(
                    $"The desktop matched the '{layout.Name}' layout, but its wallpaper " +
                    "host window never appeared or could not be verified — refusing to " +
                    "render into an unverified surface.");
            }
            // Success carries the live mount back to the caller.
            return new WallpaperMountAttempt.Mounted(mount);
        }

        // Reached only when the list is empty of matches, which is different from a matched layout
        // whose host could not be verified.
        return new WallpaperMountAttempt.UnsupportedDesktop(
            "This Windows build's desktop window structure matches none of the known " +
            "layouts; the shell has likely changed. Live wallpaper is unavailable here " +
            "until a new layout is added.");
    }
}
