/*
 * Gathers one monitor mirror per monitor of a desktop, taken from a shared cache, and passes each
 * operation on to all of them in list order. Place reads the wallpaper layer once per call. Every
 * monitor mirror in that pass is placed over the mirrored region and then given that same foreign
 * live wallpaper value.
 */
using System.Linq;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Geometry;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.SwitchAnimation.Composition;

internal sealed class DesktopMirror
{
    private readonly WallpaperLayer _wallpaperLayer;

    public Desktop Desktop { get; }
    public IReadOnlyList<DesktopMonitorMirror> MonitorMirrors { get; }

    public DesktopMirror(Desktop desktop, DesktopMonitorMirrorCache cache, WallpaperLayer wallpaperLayer)
    {
        Desktop = desktop;
        _wallpaperLayer = wallpaperLayer;
        // The list is copied here once, so later changes to the desktop's monitor list do not
        // reach this mirror.
        MonitorMirrors = [.. desktop.Monitors.Select(cache.For)];
    }

    public void Place(ScreenRect mirroredRegion)
    {
        var foreignWallpaper = _wallpaperLayer.Read().ForeignWallpaperOnDisplay;
        foreach (var monitorMirror in MonitorMirrors)
        {
            monitorMirror.Place(mirroredRegion);
            monitorMirror.ShowLiveWallpaper(foreignWallpaper);
        }
    }

    public void ShowWindows(IReadOnlyList<RegistryWindow> windows)
    {
        foreach (var monitorMirror in MonitorMirrors) monitorMirror.ShowWindows(windows);
    }

    public void ShowWallpaper(PerAxisScale scale)
    {
        foreach (var monitorMirror in MonitorMirrors) monitorMirror.ShowWallpaper(scale);
    }

    public void GoIdle()
    {
        foreach (var monitorMirror in MonitorMirrors) monitorMirror.GoIdle();
    }
}
