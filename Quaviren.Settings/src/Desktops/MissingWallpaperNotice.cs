/*
 * Holds one fixed heading for a configured wallpaper that can't be found.
 */
namespace Quaviren.Settings.Desktops;

internal static class MissingWallpaperNotice
{
  public const string Heading = "Configured wallpaper not found";
}
