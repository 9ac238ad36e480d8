/*
 * Reads the machine wallpaper, switches it to a picture or a solid colour, and sets how it fits.
 */
using Quaviren.Foundation.Appearance;

namespace Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

public interface IMachineBackgroundSystem : IDisposable
{
    MachineWallpaper ReadMachineWallpaper();

    void EnterPictureMode(string picturePath);

    void EnterSolidColourMode(Colour colour);

    void SetFit(WallpaperFit fit);
}
