/*
 * Tries to mount a content window as the wallpaper display, with an optional diagnostics message
 * callback.
 */
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;

public interface IWallpaperDisplayTakeover
{
    WallpaperMountAttempt TryMount(HWND contentWindow, Action<string>? diagnostics = null);
}
