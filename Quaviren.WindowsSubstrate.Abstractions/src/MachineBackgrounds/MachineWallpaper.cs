/*
 * Joins a machine background with a default image path into one immutable value compared field by
 * field.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

public readonly record struct MachineWallpaper(MachineBackground Background, string DefaultImagePath);
