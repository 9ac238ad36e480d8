using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

namespace Quaviren.Desktops.Backgrounds.Wallpapers;

/// <summary>How the machine's own picture composes with the desktop's own.</summary>
internal static class MachineWallpaperEX
{
    /// <summary>
    /// One desktop's image of the machine's background, in the machine's colour: under
    /// <see cref="BackgroundMode.Picture"/> the desktop's own picture when it has one, otherwise
    /// the machine's picture.
    /// </summary>
    public static DesktopBackground CombinedWith(this MachineWallpaper machine, string? ownImagePath)
    {
        // Only Picture mode lets the desktop's own picture take part; every other mode ignores
        // ownImagePath.
        var source = machine.Background.Mode == BackgroundMode.Picture ? ownImagePath : null;
        // A Picture-mode desktop with no picture of its own falls back to the machine's picture. When
        // both are null the result is colour only.
        var imagePath = source ?? machine.DefaultImagePath;
        var image = imagePath is null
            ? null
            : new WallpaperImage(imagePath, machine.Background.Fit);
        return new DesktopBackground(machine.Background.Colour, image);
    }

    /// <summary>
    /// Whether a later reading is a change worth naming. A changed background always is. The
    /// reader emits a fresh <see cref="MachineWallpaper"/> for every notification the desktop
    /// publishes: under <see cref="BackgroundMode.Picture"/> the machine's picture is never what
    /// is on screen, so a new picture alone is no change there. Under owning modes the picture IS
    /// on screen, so a new picture is a change.
    /// </summary>
    public static bool IsGenuineChangeFrom(this MachineWallpaper machine, MachineWallpaper previous) =>
        machine.Background != previous.Background
            || (machine.Background.Mode != BackgroundMode.Picture
                && machine.DefaultImagePath != previous.DefaultImagePath);
}
