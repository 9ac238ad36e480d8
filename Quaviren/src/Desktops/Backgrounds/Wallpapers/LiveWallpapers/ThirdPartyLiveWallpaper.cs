/*
 * Carries one shell desktop window, fixed at construction by code in the same assembly and exposed
 * read-only afterwards.
 */
using Quaviren.Core.Windows.Registry;
using Quaviren.Foundation.Infrastructure;

namespace Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;

[AntiCorruptionLayer]
public sealed class ThirdPartyLiveWallpaper
{
    internal ThirdPartyLiveWallpaper (RegistryWindow shellDesktopWindow) => ShellDesktopWindow = shellDesktopWindow;

    public RegistryWindow ShellDesktopWindow { get; }
}
