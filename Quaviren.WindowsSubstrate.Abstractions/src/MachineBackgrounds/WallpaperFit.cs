/*
 * Ways a wallpaper picture can be laid out on the screen.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

public enum WallpaperFit
{
    Fill,
    Fit,
    Stretch,
    Tile,
    Center,
    Span,
}
