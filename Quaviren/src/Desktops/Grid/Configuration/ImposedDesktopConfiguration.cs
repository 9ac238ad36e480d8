using Quaviren.Desktops.Backgrounds.Wallpapers;

namespace Quaviren.Desktops.Grid.Configuration;

/// <summary>
/// The desktop configuration Quaviren last imposed, and the test for whether someone
/// other than Quaviren has changed it since - the count, the name, or the picture of
/// any desktop.
///
/// The name is compared only when naming desktops is possible at all; a mismatch where the
/// name could not be written is not an external change.
///
/// The wallpaper is compared only when per-desktop wallpapers can be set, the configuration
/// paints them, and the desktop has a configured picture of its own.
/// </summary>
internal sealed class ImposedDesktopConfiguration
{
    private readonly IReadOnlyList<ConfiguredDesktop> _desktops;
    private readonly WallpaperPainter _painter;
    private readonly VirtualDesktopCapabilities _capabilities;

    public ImposedDesktopConfiguration(IReadOnlyList<ConfiguredDesktop> desktops,
                                        WallpaperPainter painter,
                                        VirtualDesktopCapabilities capabilities)
    {
        _desktops = desktops;
        _painter = painter;
        _capabilities = capabilities;
    }

    /// <summary>
    /// The count check runs first and short-circuits, so indexing liveDesktops by a saved position
    /// is only reached when both lists are the same length.
    /// </summary>
    public bool WasChangedExternally(IReadOnlyList<ObservedDesktop> liveDesktops) =>
        DesktopWasAddedOrRemoved(liveDesktops) ||
        Enumerable.Range(0, _desktops.Count).Any(
            position => NameWasChangedExternallyAt(position, liveDesktops[position]) ||
                        WallpaperWasChangedExternallyAt(position, liveDesktops[position]));

    private bool DesktopWasAddedOrRemoved(IReadOnlyList<ObservedDesktop> liveDesktops) =>
        liveDesktops.Count != _desktops.Count;

    private bool NameWasChangedExternallyAt(int position, ObservedDesktop liveDesktop) =>
        WroteNameToWindows &&
        !string.Equals(liveDesktop.Name, _desktops[position].Name, StringComparison.Ordinal);

    private bool WallpaperWasChangedExternallyAt(int position, ObservedDesktop liveDesktop) =>
        WroteWallpaperToWindowsAt(position) &&
        !StringComparer.OrdinalIgnoreCase.Equals(liveDesktop.Wallpaper, _desktops[position].Wallpaper);

    private bool WroteNameToWindows => _capabilities.CanName;

    private bool WroteWallpaperToWindowsAt(int position) =>
        _capabilities.CanSetPerDesktopWallpaper &&
        _painter == WallpaperPainter.Configuration &&
        _desktops[position].Wallpaper != null;
}
