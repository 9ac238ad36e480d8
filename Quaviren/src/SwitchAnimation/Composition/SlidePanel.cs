using System;
using System.Collections.Generic;
using System.Linq;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using ScreenPoint     = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.ScreenPoint;
using VorticeEX.DirectCompositionEX;
using Vortice.DirectComposition;

namespace Quaviren.SwitchAnimation.Composition;

// Composition state. One mirror of a captured desktop, parented under the scene's shared sliding root. Release detaches it; Dispose releases the composition visual.
internal sealed class SlidePanel : IDisposable
{
    private readonly DesktopMonitorMirrorCache _cache;
    private readonly IDCompositionVisual _root;
    private readonly ScreenRect _source;
    private DesktopMirror? _desktopMirror;

    public IDCompositionVisual Root => _root;

    private readonly WallpaperLayer _wallpaperLayer;

    public SlidePanel(DesktopMonitorMirrorCache cache, ScreenRect source, CompositionDevice compositionDevice, WallpaperLayer wallpaperLayer)
    {
        _cache = cache;
        _source = source;
        _wallpaperLayer = wallpaperLayer;
        _root = compositionDevice.CreateVisual();
    }

    public void Aim(Desktop desktop, IReadOnlyList<ManagedWindow> heldAside)
    {
        // Aiming again first detaches the previous desktop's mirrors, so one panel never holds two
        // desktops' visuals at once.
        Unparent();
        _desktopMirror = new DesktopMirror(desktop, _cache, _wallpaperLayer);

        // Per monitor the stacking is wallpaper at the bottom, windows above it, taskbar above the
        // windows; the order of these three calls sets that z-order.
        foreach (DesktopMonitorMirror mirror in _desktopMirror.MonitorMirrors)
        {
            _root.AddBottomVisual(mirror.WallpaperVisual);
            _root.AddVisualAbove(mirror.WindowsVisual, mirror.WallpaperVisual);
            _root.AddVisualAbove(mirror.TaskbarVisual, mirror.WindowsVisual);
        }

        // Placement runs after the visuals are parented and before any windows or wallpaper are
        // shown.
        _desktopMirror.Place(_source);

        // Normally nothing is hidden. Window picks hide windows before the round trip starts;
        // normal background moves and overlay preview activation still show every managed surface here.
        if (heldAside.Count > 0)
            _desktopMirror.ShowWindows(desktop.Windows().Where(window => !heldAside.Contains(window)).ToList());

        _desktopMirror.ShowWallpaper(Geometry.PerAxisScale.Identity);
        // No ResetTaskbar(): the panel starts showing the capture cached for this desktop, and icon churn in the background cannot lap a glide in flight.
    }

    /// <summary>
    /// Safe to call repeatedly: with no mirror, Unparent returns early and GoIdle is skipped.
    /// </summary>
    public void Release()
    {
        Unparent();
        _desktopMirror?.GoIdle();
        _desktopMirror = null;
    }

    // Only detaches the visuals we mirror.
    private void Unparent()
    {
        // Nothing was parented yet, so there is nothing to remove.
        if (_desktopMirror is null) return;
        foreach (DesktopMonitorMirror mirror in _desktopMirror.MonitorMirrors)
        {
            _root.RemoveVisual(mirror.WallpaperVisual);
            _root.RemoveVisual(mirror.WindowsVisual);
            _root.RemoveVisual(mirror.TaskbarVisual);
        }
    }

    /// <summary>
    /// Moves the whole panel; its mirrors keep their placement relative to the panel root.
    /// </summary>
    public void PlaceAt(ScreenOffset offset)
    {
        _root.SetOffsetX((float)offset.Right);
        _root.SetOffsetY((float)offset.Down);
    }

    public void Dispose()
    {
        // Release runs first so the mirrors leave the root before the root visual is disposed.
        Release();
        _root.Dispose();
    }
}
