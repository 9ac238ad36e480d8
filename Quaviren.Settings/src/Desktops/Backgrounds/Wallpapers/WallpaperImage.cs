using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

namespace Quaviren.Desktops.Backgrounds.Wallpapers;

public sealed record WallpaperImageFile(string Path);

public record WallpaperImage(string Path, WallpaperFit Fit);
