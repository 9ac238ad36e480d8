using Quaviren.Appearance;

namespace Quaviren.Desktops.Backgrounds.Wallpapers;

public readonly record struct MachineWallpaper(
    Colour Colour,
    WallpaperFit Fit,
    string DefaultImagePath,
    BackgroundMode Mode)
{
    public bool IsGenuineChangeFrom(MachineWallpaper previous)
    {
        // A differing image path counts only when Mode is not its default value; && binds tighter
        // than ||.
        return Mode != previous.Mode
               || Colour != previous.Colour
               || Fit != previous.Fit
               || Mode != default(BackgroundMode) && DefaultImagePath != previous.DefaultImagePath;
    }
}

public sealed record WallpaperImageFile(string Path);

public record WallpaperImage(string Path, WallpaperFit Fit);
