using Quaviren.Foundation.Appearance;
using Quaviren.Desktops.Backgrounds.Wallpapers;

namespace Quaviren.Desktops.Backgrounds;

/// <summary>
///     Represents the current effective wallpaper for a desktop target.
/// </summary>
public record DesktopBackground(Colour Colour, WallpaperImage? Image)
{
    /// <summary>
    ///     Gets a background that indicates no background has been selected.
    /// </summary>
    public static DesktopBackground None { get; } = new(new Colour(0, 0, 0, 255), null);
}
