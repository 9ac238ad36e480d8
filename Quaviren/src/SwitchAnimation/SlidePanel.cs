using System;
using System.Linq;
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;
using VorticeEX.DirectCompositionEX;
using Vortice.DirectComposition;

namespace Quaviren.SwitchAnimation;

/// <summary>
/// One panel of a switch animation: a copy of one <em>desktop</em>, built from a <see cref="DesktopMirror"/>. It is placed over
/// the screen area, made to <em>mirror</em> that desktop, and then moved by offsets into place to reveal it.
/// <see cref="Aim"/> retargets it at a desktop: the previous one's views are unparented before the new one's views are
/// parented and placed, and the wallpaper shown.
/// </summary>
internal sealed class SlidePanel : IDisposable
{
    private readonly DesktopMonitorMirrorCache _cache;
    private readonly ScreenRect _source;
    private DesktopMirror? _desktopMirror;

    /// <summary>The panel's visual; until <see cref="Aim"/> it's empty, after <see cref="Dispose"/> it's no longer usable.</summary>
    public IDCompositionVisual Root { get; } = App.CompositionDevice.CreateVisual();

    public SlidePanel(DesktopMonitorMirrorCache cache, ScreenRect source)
    {
        _cache = cache;
        _source = source;
    }

    /// <summary>
    /// Points the panel at <paramref name="desktop"/>: unparents its current mirror's views, builds a new mirror,
    /// assembles its views into the panel (wallpaper at the bottom, then windows, then taskbar above it), places it, and shows the wallpaper.
    /// </summary>
    /// <param name="desktop">the desktop to aim at.</param>
    /// <param name="heldAside">if given, the desktop's windows other than this one are shown. Other panels pass null.</param>
    public void Aim(Desktop desktop, Window? heldAside = null)
    {
        // Unparent runs before the field is reassigned, because afterwards the old mirror's views
        // can no longer be reached to remove them. The old mirror is not deactivated here, only
        // detached.
        Unparent();
        _desktopMirror = new DesktopMirror(desktop, _cache);

        foreach (var view in _desktopMirror.MonitorMirrors)
        {
            // For each monitor, the wallpaper goes to the bottom, the windows above it and the
            // taskbar above the windows. Each AddVisualAbove refers to a visual added just before
            // it, so these three calls must stay in this order.
            Root.AddBottomVisual(view.WallpaperVisual);
            Root.AddVisualAbove(view.WindowsVisual, view.WallpaperVisual);
            Root.AddVisualAbove(view.TaskbarVisual, view.WindowsVisual);
        }
        _desktopMirror.Place(_source);
        // Windows are shown only when heldAside is given, minus that window. With null, this
        // method shows only the wallpaper.
        if (heldAside is not null)
        {
            var held = heldAside;
            _desktopMirror.ShowWindows(desktop.Windows().Where(window => !window.Equals(held)).ToList());
        }
        _desktopMirror.ShowWallpaper();
    }

    /// <summary>Empties the panel without destroying it: unparents its visuals and deactivates its mirror.</summary>
    public void Release()
    {
        // Unparent needs the mirror, so it must run before the field is cleared. Otherwise its
        // views would stay attached to Root.
        Unparent();
        _desktopMirror?.Deactivate();
        _desktopMirror = null;
    }

    /// <summary>Removes the current mirror's visuals from the panel (without deactivating it), so a re-aim can re-parent and re-parenting isn't rejected as already parented.</summary>
    private void Unparent()
    {
        if (_desktopMirror is null)
        {
            return;
        }
        foreach (var view in _desktopMirror.MonitorMirrors)
        {
            Root.RemoveVisual(view.WallpaperVisual);
            Root.RemoveVisual(view.WindowsVisual);
            Root.RemoveVisual(view.TaskbarVisual);
        }
    }

    /// <summary>Puts the panel's top-left where it belongs for the current step — an offset from its centred position (negative: off to the left or above; 0: centred).</summary>
    public void PlaceAt(ScreenOffset offset)
    {
        // The offsets are narrowed to float, as composition offsets take single precision.
        Root.SetOffsetX((float)offset.DeltaX);
        Root.SetOffsetY((float)offset.DeltaY);
    }

    /// <summary>Releases the panel: its mirror and its visual.</summary>
    public void Dispose()
    {
        // Release runs first so the visuals are removed from a Root that has not yet been
        // disposed.
        Release();
        Root.Dispose();
    }
}
