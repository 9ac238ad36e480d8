using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Core.Threading;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.WallpaperRendering;

/// <summary>
/// Keeps the rendered wallpaper in step with the desktops: Quaviren paints the current desktop's
/// background behind the icons unless another application already paints a live wallpaper there,
/// and repaints it on every desktop switch and every machine background change.
/// </summary>
internal sealed class RenderedWallpaperReconciler : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<RenderedWallpaperReconciler>();

    private readonly CompositionContentFactory _contentFactory;
    private readonly DesktopGrid _desktopGrid;
    private readonly VirtualScreen _virtualScreen;
    private readonly WallpaperLayer _wallpaperLayer;
    private readonly CompositionDevice _compositionDevice;
    private readonly IWallpaperDisplayTakeover _wallpaperDisplayTakeover;
    private readonly IUiThread _uiThread;
    private RenderedWallpaper? _wallpaper;
    private bool _shuttingDown;

    public RenderedWallpaperReconciler(
        CompositionContentFactory contentFactory,
        DesktopGrid desktopGrid,
        VirtualScreen virtualScreen,
        WallpaperLayer wallpaperLayer,
        CompositionDevice compositionDevice,
        IWallpaperDisplayTakeover wallpaperDisplayTakeover,
        IUiThread uiThread)
    {
        _contentFactory = contentFactory;
        _desktopGrid = desktopGrid;
        _virtualScreen = virtualScreen;
        _wallpaperLayer = wallpaperLayer;
        _compositionDevice = compositionDevice;
        _wallpaperDisplayTakeover = wallpaperDisplayTakeover;
        _uiThread = uiThread;

        _desktopGrid.CurrentChanged += OnCurrentDesktopChanged;
        _desktopGrid.MachineBackgroundChanged += OnMachineBackgroundChanged;
        _wallpaperLayer.ForeignPainterChanged += OnForeignWallpaperPainterChanged;
    }

    /// <summary>Whether Quaviren's own wallpaper is what the desktop shows now.</summary>
    public bool IsLive => _wallpaper?.IsLive == true;

    /// <summary>
    /// Rendering is wanted only while no foreign painter holds the wallpaper layer. Otherwise any
    /// existing renderer is disposed.
    /// </summary>
    public void Reconcile()
    {
        if (_shuttingDown) return;
        var wants = !_wallpaperLayer.Read().HasForeignPainter;
        if (wants && _wallpaper is null)
        {
            _wallpaper = new RenderedWallpaper(_contentFactory, _compositionDevice, _wallpaperDisplayTakeover, _virtualScreen, _uiThread, CurrentBackground());
        }
        else if (!wants && _wallpaper is not null)
        {
            Log.Info("Another application paints the wallpaper; Quaviren's rendered wallpaper steps aside.");
            _wallpaper.Dispose();
            _wallpaper = null;
        }
    }

    /// <summary>Shows the current desktop's background, if Quaviren renders the wallpaper.</summary>
    public void Repaint()
    {
        if (_shuttingDown) return;
        _wallpaper?.Show(CurrentBackground());
    }

    /// <summary>
    /// Reconciles, then decodes every desktop's wallpaper ahead of time, so the first switch to a
    /// desktop does not wait on its picture.
    /// </summary>
    public void Prewarm()
    {
        Reconcile();
        var allPlans = _desktopGrid.Desktops
            .SelectMany(it => WallpaperScene.PlansFor(it.Background, _virtualScreen))
            .ToList();
        _contentFactory.PrewarmWallpaperSurfaces(allPlans);
    }

    private DesktopBackground CurrentBackground() =>
        _desktopGrid.Desktops.FirstOrDefault(it => it.IsCurrent)?.Background ?? DesktopBackground.None;

    // The switch may be reported off the UI thread, where the scene lives.
    private void OnCurrentDesktopChanged(int _) => _uiThread.Post(Repaint);

    private void OnMachineBackgroundChanged() => _uiThread.Post(() =>
    {
        Repaint();
        if (!_shuttingDown) Prewarm();
    });

    private void OnForeignWallpaperPainterChanged()
    {
        Reconcile();
        Repaint();
    }

    public void Dispose()
    {
        if (_shuttingDown) return;
        _shuttingDown = true;
        _desktopGrid.CurrentChanged -= OnCurrentDesktopChanged;
        _desktopGrid.MachineBackgroundChanged -= OnMachineBackgroundChanged;
        _wallpaperLayer.ForeignPainterChanged -= OnForeignWallpaperPainterChanged;
        _wallpaper?.Dispose();
        _wallpaper = null;
    }
}
