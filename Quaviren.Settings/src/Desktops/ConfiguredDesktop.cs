namespace Quaviren.Settings.Desktops;

/// <param name="Name">
/// Desktops' Name
/// </param>
/// <param name="Wallpaper">
/// Path to Wallpaper file, or null for none
/// </param>
public sealed record ConfiguredDesktop(string Name, string? Wallpaper);
