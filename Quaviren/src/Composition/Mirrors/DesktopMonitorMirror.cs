using System;
using System.Collections.Generic;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Windows;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Composition.Mirrors;

/// <summary>The composition that draws the desktop's picture on one monitor, positioned in a window's view.</summary>
internal sealed class DesktopMonitorMirror : IDisposable
{
    /// <summary>The monitor this draws.</summary>
    public Monitor Monitor => _desktopMonitor.Monitor;

    private readonly CompositionContentFactory _contentFactory;
    private ScreenRect _parentViewBounds;
    private readonly DesktopMonitor _desktopMonitor;

    private readonly WindowListMirror _windowListMirror;

    private readonly IDCompositionVisual _wallpaperHolder;
    private readonly IDCompositionVisual _staticBackdrop;
    private LiveWallpaperMirror? _liveWallpaper;

    /// <summary>The mirrored windows.</summary>
    public IDCompositionVisual WindowsVisual => _windowListMirror.Visual;

    /// <summary>The monitor's wallpaper: its colour, its picture and any live wallpaper.</summary>
    public IDCompositionVisual WallpaperVisual => _wallpaperHolder;

    /// <summary>The monitor's taskbar.</summary>
    public IDCompositionVisual TaskbarVisual => _taskbarLayerCompositionVisual;

    public DesktopMonitorMirror(CompositionContentFactory contentFactory, DesktopMonitor desktopMonitor)
    {
        _contentFactory = contentFactory;
        _desktopMonitor = desktopMonitor;
        _windowListMirror = new WindowListMirror(App.CompositionDevice);
        _wallpaperHolder = App.CompositionDevice.CreateVisual();
        _staticBackdrop = App.CompositionDevice.CreateVisual();
        // The static backdrop sits at the bottom of the wallpaper holder; the live wallpaper is
        // later added above it.
        _wallpaperHolder.AddBottomVisual(_staticBackdrop);
        _taskbarLayerCompositionVisual = App.CompositionDevice.CreateVisual();
    }

    /// <summary>Updates where the monitor's picture belongs in a window's view.</summary>
    /// <param name="parentViewBounds">The window's bounds, device pixels.</param>
    public void Place(ScreenRect parentViewBounds)
    {
        _parentViewBounds = parentViewBounds;
        // All three layers share one translation so they stay aligned within the window's view.
        _windowListMirror.Visual.SetTransform(Position);
        _wallpaperHolder.SetTransform(Position);
        _taskbarLayerCompositionVisual.SetTransform(Position);
        // Placing re-shows everything the monitor holds, so a single call brings the mirror up to
        // date.
        ShowTaskbar(_desktopMonitor.Taskbar);
        ShowWindows(_desktopMonitor.Windows);
        ShowLiveWallpaper(_desktopMonitor.LiveWallpaper);
    }

    private readonly IDCompositionVisual _taskbarLayerCompositionVisual;

    private IDCompositionVisual? _taskbarCompositionVisual;
    private IDCompositionSurface? _taskbarSurface;
    private TaskbarCapture? _taskbarCapture;

    /// <summary>The taskbar in the composition, or none once it is <see langword="null"/>; taskbars equal by reference kept.</summary>
    /// <param name="taskbar">The taskbar as it now should be drawn.</param>
    public void ShowTaskbar(TaskbarCapture? taskbar)
    {
        // The same capture object means nothing changed; a new capture with equal contents still
        // rebuilds.
        if (ReferenceEquals(_taskbarCapture, taskbar))
        {
            return;
        }

        // The new capture is recorded before clearing, so a null taskbar still leaves the layer
        // empty.
        _taskbarCapture = taskbar;
        ClearTaskbar();
        if (taskbar is null)
        {
            return;
        }

        _taskbarCompositionVisual = _contentFactory.CreateTaskbarVisual(taskbar, out _taskbarSurface);
        // The taskbar is offset within the monitor, since the layer itself is already translated
        // to the monitor's position.
        _taskbarCompositionVisual.SetOffsetX((float)(taskbar.Region.Left - Monitor.Bounds.Left));
        _taskbarCompositionVisual.SetOffsetY((float)(taskbar.Region.Top - Monitor.Bounds.Top));
        _taskbarLayerCompositionVisual.AddBottomVisual(_taskbarCompositionVisual);
    }

    private void ClearTaskbar()
    {
        IDCompositionVisual? previous = _taskbarCompositionVisual;
        if (previous is not null)
        {
            _taskbarLayerCompositionVisual.RemoveVisual(previous);
            previous.Dispose();
            _taskbarCompositionVisual = null;
        }

        _taskbarSurface?.Dispose();
        _taskbarSurface = null;
    }

    /// <summary>The monitor's position in a window's view: its bounds minus the window's, device pixels.</summary>
    private System.Numerics.Matrix3x2 Position => System.Numerics.Matrix3x2.CreateTranslation(
        (float)(Monitor.Bounds.Left - _parentViewBounds.Left),
        (float)(Monitor.Bounds.Top - _parentViewBounds.Top));

    /// <summary>
    /// Streams the monitor's live OS wallpaper into its composition visual, behind the windows.
    /// </summary>
    /// <param name="wallpaper">The live wallpaper to stream, or null to clear any existing stream.</param>
    public void ShowLiveWallpaper(ThirdPartyLiveWallpaper? wallpaper)
    {
        if (wallpaper is null)
        {
            // The live mirror is kept for reuse and only its content is cleared.
            _liveWallpaper?.Clear();
            return;
        }
        if (_liveWallpaper is null)
        {
            _liveWallpaper = new LiveWallpaperMirror(App.CompositionDevice, wallpaper.ShellDesktopWindow, Monitor);
            // Live wallpaper sits above the static colour and picture, so it covers them while it
            // shows.
            _wallpaperHolder.AddVisualAbove(_liveWallpaper.Visual, _staticBackdrop);
        }
        _liveWallpaper.Show();
    }

    /// <summary>
    /// Puts these windows in the monitor's visual — topmost first, each at its position inside the
    /// monitor, and nothing else — and clears any the last one showed.
    /// </summary>
    /// <param name="include">The windows, topmost first.</param>
    public void ShowWindows(IReadOnlyList<Windowing.Window> include)
    {
        _windowListMirror.Show(include, Monitor.Bounds);
    }

    /// <summary>
    /// Paints the background colour over the monitor's visual and, on top of it, the picture the monitor's
    /// wallpaper fit places there, decoded at the surface's size.
    /// </summary>
    /// <param name="renderScaleX">The surface's pixels per device pixel across.</param>
    /// <param name="renderScaleY">The surface's pixels per device pixel down.</param>
    public void ShowWallpaper(double renderScaleX, double renderScaleY)
    {
        // At least one pixel, so a zero scale still yields a valid surface.
        int width = Math.Max(1, (int)(Monitor.Bounds.Width * renderScaleX));
        int height = Math.Max(1, (int)(Monitor.Bounds.Height * renderScaleY));

        // Only repaint when the background or the surface's size changed.
        if (_backgroundShown is (var background, var shownWidth, var shownHeight)
            && background == _desktopMonitor.Background && shownWidth == width && shownHeight == height)
        {
            return;
        }
        _backgroundShown = (_desktopMonitor.Background, width, height);

        // Both old layers are removed before painting, so colour and picture never stack up.
        ClearWallpaper();
        IDCompositionVisual? colourLayer = PaintBackgroundColour(_desktopMonitor.Background.Colour);
        if (_desktopMonitor.Background.Image is { } image)
        {
            PaintWallpaperImage(image, width, height, colourLayer);
        }
    }

    /// <summary>Fills the monitor's visual with the colour at its own size, at the bottom of the backdrop.</summary>
    /// <param name="colour">The colour.</param>
    /// <returns>The colour's layer.</returns>
    private IDCompositionVisual PaintBackgroundColour(Appearance.Colour colour)
    {
        _backgroundColourCompositionVisual = _contentFactory.CreateSolidVisual(colour);
        _backgroundColourCompositionVisual.SetTransform(
            System.Numerics.Matrix3x2.CreateScale((float)Monitor.Bounds.Width, (float)Monitor.Bounds.Height));
        _staticBackdrop.AddBottomVisual(_backgroundColourCompositionVisual);
        return _backgroundColourCompositionVisual;
    }

    /// <summary>
    /// Draws the image the wallpaper fit places on the monitor, scaled from the surface's size to
    /// the monitor's — which may scale fractionally — on top of the colour beneath it.
    /// </summary>
    /// <param name="image">The wallpaper.</param>
    /// <param name="width">The surface's width, in pixels.</param>
    /// <param name="height">The surface's height, in pixels.</param>
    /// <param name="colourLayer">The colour's layer to draw above.</param>
    private void PaintWallpaperImage(WallpaperImage image, int width, int height,
        IDCompositionVisual colourLayer)
    {
        _wallpaperImageCompositionVisual = _contentFactory.CreateWallpaperImageVisual(
            image, width, height, Monitor.Bounds, VirtualScreen.VirtualScreenBounds);
        // Scales surface pixels back to device pixels; a 1920-wide surface on a 3840-wide monitor
        // scales by 2.
        _wallpaperImageCompositionVisual.SetTransform(System.Numerics.Matrix3x2.CreateScale(
            (float)(Monitor.Bounds.Width / width), (float)(Monitor.Bounds.Height / height)));
        _staticBackdrop.AddVisualAbove(_wallpaperImageCompositionVisual, colourLayer);
    }

    /// <summary>Removes the picture and the colour from the monitor's visual, if any.</summary>
    private void ClearWallpaper()
    {
        if (_wallpaperImageCompositionVisual is IDCompositionVisual image)
        {
            _staticBackdrop.RemoveVisual(image);
            image.Dispose();
            _wallpaperImageCompositionVisual = null;
        }
        if (_backgroundColourCompositionVisual is IDCompositionVisual colour)
        {
            _staticBackdrop.RemoveVisual(colour);
            colour.Dispose();
            _backgroundColourCompositionVisual = null;
        }
    }

    /// <summary>Stops drawing: clears the windows and the live wallpaper, and moves the windows back to the top-left.</summary>
    public void Deactivate()
    {
        _windowListMirror.Clear();
        _liveWallpaper?.Clear();
        // Only the windows' offset is reset; their transform and the other layers keep their
        // placement.
        _windowListMirror.Visual.SetOffsetX(0);
        _windowListMirror.Visual.SetOffsetY(0);
    }

    private (DesktopBackground Background, int Width, int Height)? _backgroundShown;
    private IDCompositionVisual? _wallpaperImageCompositionVisual;
    private IDCompositionVisual? _backgroundColourCompositionVisual;

    public void Dispose()
    {
        // Child visuals are disposed before the visuals holding them.
        _wallpaperImageCompositionVisual?.Dispose();
        _backgroundColourCompositionVisual?.Dispose();
        _liveWallpaper?.Dispose();
        _staticBackdrop.Dispose();
        _wallpaperHolder.Dispose();
        _taskbarCompositionVisual?.Dispose();
        _taskbarSurface?.Dispose();
        _taskbarLayerCompositionVisual.Dispose();
        _windowListMirror.Dispose();
    }
}
