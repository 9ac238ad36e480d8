using Quaviren.Desktops.Backgrounds.Wallpapers;

namespace Quaviren.Composition.Wallpapers;

/// <summary>
/// Equality compares all eight fields, with Path compared ordinally and case-sensitively.
/// </summary>
readonly record struct WallpaperPlan(
  string Path,
  WallpaperFit Fit,
  int Width,
  int Height,
  int ContentWidth,
  int ContentHeight,
  int SliceX,
  int SliceY
);
