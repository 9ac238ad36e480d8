/*
 * Bundles a background mode, wallpaper fit and colour into one immutable value compared field by
 * field.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

using Quaviren.Foundation.Appearance;

public readonly record struct MachineBackground(BackgroundMode Mode, WallpaperFit Fit, Colour Colour);
