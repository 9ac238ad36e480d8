using CommunityToolkit.Mvvm.ComponentModel;
using Quaviren.Desktops.Configuration;

namespace Quaviren.Desktops.Grid;

/// <param name="Id">
/// Unique Desktop Identifier
/// </param>
/// <param name="Name">
/// Name metadata.
/// </param>
/// <param name="Wallpaper">
/// Wallpaper path
/// </param>
internal sealed record ObservedDesktop(DesktopId Id, string Name, string Wallpaper);
