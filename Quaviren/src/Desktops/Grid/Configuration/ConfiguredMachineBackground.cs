/*
 * Holds one machine's configured background mode, wallpaper fit and colour as a record, so
 * instances with equal values compare equal.
 */
using Quaviren.Appearance;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers;

namespace Quaviren.Desktops.Grid.Configuration;

internal sealed record ConfiguredMachineBackground(BackgroundMode Mode, WallpaperFit Fit, Colour Colour)
{
}
