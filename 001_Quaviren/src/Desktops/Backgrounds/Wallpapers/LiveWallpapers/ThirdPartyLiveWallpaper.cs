using Quaviren.Foundation;
using Quaviren.Windowing;

namespace Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;

[AntiCorruptionLayer]
public sealed class ThirdPartyLiveWallpaper
{
    /// <summary>
    /// Holds the desktop window it was found under.
    /// </summary>
    internal ThirdPartyLiveWallpaper (Window shellDesktopWindow) => ShellDesktopWindow = shellDesktopWindow;

    public Window ShellDesktopWindow { get; }
}
