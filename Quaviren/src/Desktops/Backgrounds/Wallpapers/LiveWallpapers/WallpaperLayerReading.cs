using Quaviren.Core.Windows.Registry;
using Quaviren.Foundation.Infrastructure;

namespace Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;

/// <summary>
/// Interprets what one reading of the desktop's background stack found, with one instance per
/// reading.
/// </summary>
[AntiCorruptionLayer]
public sealed class WallpaperLayerReading
{
    /// <summary>
    /// No other application paints on the layer: the reading of an ordinary desktop.
    /// </summary>
    internal static readonly WallpaperLayerReading NoPainters = new();

    /// <summary>
    /// Whether some other application puts pixels on this desktop's background layer.
    /// </summary>
    public bool HasForeignPainter { get; }

    /// <summary>
    /// The third-party wallpaper on display — present when another application paints and we
    /// don't; null when nothing needs reporting.
    /// </summary>
    public ThirdPartyLiveWallpaper? ForeignWallpaperOnDisplay { get; }

    internal WallpaperLayerReading(RegistryWindow shellDesktopWindow, bool hasForeignPainter, bool weArePainting)
    {
        HasForeignPainter = hasForeignPainter;
        // Only a foreign painter that we are not also covering is reported, so when we paint as
        // well ForeignWallpaperOnDisplay stays null even though HasForeignPainter is true.
        ForeignWallpaperOnDisplay =
            hasForeignPainter && !weArePainting ? new ThirdPartyLiveWallpaper(shellDesktopWindow) : null;
    }

    private WallpaperLayerReading()
    {
        HasForeignPainter = false;
        ForeignWallpaperOnDisplay = null;
    }
}
