using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

namespace Quaviren.Supervisor.SettingsEditor;

/// <summary>
/// One entry of the wallpaper-fit dropdown — a machine-wide wallpaper fit paired with its
/// display label.
/// </summary>
/// <param name="Fit">The OS wallpaper fit this entry selects.</param>
/// <param name="Label">The text shown in the dropdown.</param>
internal sealed record WallpaperFitChoice(WallpaperFit Fit, string Label);
