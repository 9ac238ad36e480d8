namespace Quaviren.Composition.Mirrors.Desktops.Wallpaper;

using Quaviren.Composition.Wallpapers;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Foundation.Appearance;
using Quaviren.Geometry;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Vortice.DirectComposition;
using System.Diagnostics.CodeAnalysis;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;
using System;

/// <summary>
/// This is what a monitor looks like behind the windows: the static wallpaper image or background colour, with the live wallpaper above it
/// </summary>
internal sealed class MirrorWallpaperLayer : IDisposable
{
    private readonly CompositionContentFactory _contentFactory;
    private readonly DesktopMonitor _desktopMonitor;
    private readonly VirtualScreen _virtualScreen;
    private readonly CompositionDevice _compositionDevice;

    /// <summary>
    /// Holds the static backdrop at the bottom and, once created, the live wallpaper above it.
    /// </summary>
    private readonly IDCompositionVisual _holder;

    // Always the deepest member of the holder. Clearing only empties it, nothing is rebuilt behind the live wallpaper.
    private readonly IDCompositionVisual _staticBackdrop;
    /// <summary>
    /// Created on the first non-null live wallpaper and kept for the layer's lifetime.
    /// </summary>
    private LiveWallpaperMirror? _liveWallpaper;

    // At most one of these is in the holder at once. They are destroyed when the next picture goes in.
    private IDCompositionVisual? _backgroundColourVisual;
    private IDCompositionVisual? _wallpaperImageVisual;

    /// <summary>
    /// What the holder is currently showing for, so that asking for the same wallpaper twice is free
    /// </summary>
    private (DesktopBackground Background, PixelSize Size)? _backgroundShown;

    private Monitor Monitor => _desktopMonitor.Monitor;

    public MirrorWallpaperLayer(CompositionContentFactory contentFactory, DesktopMonitor desktopMonitor, VirtualScreen virtualScreen, CompositionDevice compositionDevice)
    {
        _contentFactory = contentFactory;
        _desktopMonitor = desktopMonitor;
        _virtualScreen = virtualScreen;
        _compositionDevice = compositionDevice;

        _holder = _compositionDevice.CreateVisual();

        _staticBackdrop = _compositionDevice.CreateVisual();
        // Added first, so anything added later can be placed relative to it.
        _holder.AddBottomVisual(_staticBackdrop);
    }

    public IDCompositionVisual Visual => _holder;

    /// <summary>
    /// Paints the desktop's wallpaper image, or its background colour when it has no image, at the decode size for the scale
    /// </summary>
    public void ShowWallpaper(PerAxisScale scale)
    {
        var size = WallpaperDecodeSizeAt(scale);
        // Equal background and size means the right picture is already shown, so nothing is
        // rebuilt.
        if ((_backgroundShown.HasValue && _backgroundShown.Value.Background == _desktopMonitor.Background && _backgroundShown.Value.Size == size)) return;

        // The record is updated before painting, so a repeat request for the same state returns
        // early.
        _backgroundShown = (_desktopMonitor.Background, size);
        // The old picture is removed before the new one goes in.
        Clear();

        if (_desktopMonitor.Background.Image is {} backgroundImage) PaintWallpaperImage(backgroundImage, _desktopMonitor.Background.Colour, size);
        else PaintBackgroundColour(_desktopMonitor.Background.Colour);
    }

    public WallpaperPlan? WallpaperPlanAt(PerAxisScale scale)
    {
        // Only an image wallpaper has a plan.
        if (_desktopMonitor.Background.Image is not {} backgroundImage) return null;

        var size = WallpaperDecodeSizeAt(scale);
        return WallpaperPlan.For(backgroundImage, size, Monitor.Bounds, _virtualScreen.Bounds, _desktopMonitor.Background.Colour);
    }

    /// <summary>
    /// Shows the live wallpaper above the static backdrop, or clears it when there is none
    /// </summary>
    /// <remarks>
    /// The live wallpaper mirror is created once and then only shown or cleared
    /// </remarks>
    public void ShowLiveWallpaper(ThirdPartyLiveWallpaper? wallpaper)
    {
        // A null wallpaper only hides the mirror; it is kept for a later Show.
        if (wallpaper == null)
        {
            _liveWallpaper?.Clear();
            return;
        }

        if (_liveWallpaper == null)
        {
            // Bound to the first shell desktop window seen; later calls reuse it even if a
            // different wallpaper is passed.
            _liveWallpaper = new LiveWallpaperMirror(_compositionDevice, wallpaper.ShellDesktopWindow, Monitor);

            // Above the cached background.
            _holder.AddVisualAbove(_liveWallpaper.Visual, _staticBackdrop);
        }
        _liveWallpaper.Show();
    }

    public void GoIdle()
    {
        _liveWallpaper?.Clear();
    }
    
    /// <summary>
    /// The monitor's size scaled per axis, at least one pixel each way
    /// </summary>
    private PixelSize WallpaperDecodeSizeAt(PerAxisScale scale)
    {
        // Truncated, then clamped: a 1920-wide monitor at scale 0.5 gives 960, and a scale of 0
        // gives 1.
        return new PixelSize(
            Math.Max(1, (int)(Monitor.Bounds.Width * scale.Horizontal)),
            Math.Max(1, (int)(Monitor.Bounds.Height * scale.Vertical))
        );
    }

    private void PaintBackgroundColour(Colour colour)
    {
        _backgroundColourVisual = _contentFactory.CreateSolidVisual(colour);
        // The solid visual is scaled to the monitor size, e.g. 1920 by 1080.
        _backgroundColourVisual.SetTransform(System.Numerics.Matrix3x2.CreateScale((float)Monitor.Bounds.Width, (float)Monitor.Bounds.Height));
        _staticBackdrop.AddBottomVisual(_backgroundColourVisual);
    }

    private void PaintWallpaperImage(WallpaperImage image, Colour backgroundColour, PixelSize size)
    {
        _wallpaperImageVisual = _contentFactory.CreateWallpaperImageVisual(image, backgroundColour, size, Monitor.Bounds);
        // Stretches the decoded image back to the monitor: 1920 wide decoded at 960 is scaled by
        // 2.
        _wallpaperImageVisual.SetTransform(System.Numerics.Matrix3x2.CreateScale((float)(Monitor.Bounds.Width / size.Width), (float)(Monitor.Bounds.Height / size.Height)));
        _staticBackdrop.AddBottomVisual(_wallpaperImageVisual);
    }

    /// <summary>
    /// Removes and disposes the static wallpaper image and background colour visuals
    /// </summary>
    private void Clear()
    {
        // Both are checked, though only one is set at a time.
        if (_wallpaperImageVisual is { } image)
        {
            _staticBackdrop.RemoveVisual(image);
            image.Dispose();
            _wallpaperImageVisual = null;
        }

        if (_backgroundColourVisual is { } background)
        {
            _staticBackdrop.RemoveVisual(background);
            background.Dispose();
            _backgroundColourVisual = null;
        }
    }

    public void Dispose()
    {
        // Children are disposed before the backdrop and holder.
        _wallpaperImageVisual?.Dispose();
        _backgroundColourVisual?.Dispose();
        _liveWallpaper?.Dispose();

        _staticBackdrop.Dispose();
        _holder.Dispose();
    }
}
