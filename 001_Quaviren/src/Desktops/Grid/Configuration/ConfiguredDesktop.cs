namespace Quaviren.Desktops.Grid.Configuration;

/// <param name="Name">
/// Desktops' Name
/// </param>
/// <param name="Wallpaper">
/// Path to Wallpaper file
/// </param>
internal sealed record ConfiguredDesktop(string Name, string Wallpaper);
