using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Compze.Internals.Logging;
using Quaviren.Appearance;
using Quaviren.Composition.Chrome;
using Quaviren.Composition.Wallpapers;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Desktops.Windows;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Interop;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;
using IDisposable = System.IDisposable;

namespace Quaviren.Composition;

sealed class CompositionContentFactory : IDisposable
{
    bool _disposed;
    static readonly Compze.Internals.Logging.ILevelLogger DebugLog = Compze.Internals.Logging.CompzeLogger.For<CompositionContentFactory>().Debug();

    readonly CompositionDevice               _compositionDevice;
    readonly Dictionary<Colour, IDCompositionSurface> _solidSurfaces  = new Dictionary<Colour, IDCompositionSurface>();
    readonly Dictionary<string, IDCompositionSurface>        _bitmapSurfaces = new Dictionary<string, IDCompositionSurface>();
    readonly Dictionary<WallpaperPlan, IDCompositionSurface> _wallpaperSurfaces = new Dictionary<WallpaperPlan, IDCompositionSurface>();
    readonly HashSet<WallpaperPlan> _wallpaperPrewarmsInFlight = new HashSet<WallpaperPlan>();

    public CompositionContentFactory (CompositionDevice compositionDevice)
        => _compositionDevice = compositionDevice;

    public IDCompositionVisual CreateWallpaperImageVisual (WallpaperImage image, int width, int height, ScreenRect monitor, ScreenRect virtualScreen)
    {
        var visual  = _compositionDevice.CreateVisual();
        var surface = WallpaperSurface(WallpaperImageDecoder.PlanFor(image, width, height, monitor, virtualScreen));
        visual.SetContent(surface);
        return visual;
    }

    // Each fit is determined by its plan, so the pixels are rendered once and reused.
    IDCompositionSurface WallpaperSurface (WallpaperPlan plan)
    {
        // A plan that is cached or finished prewarming returns without decoding again.
        if (_wallpaperSurfaces.TryGetValue(plan, out var cached))
            return cached;

        byte[] pixels;
        using (DebugLog.ExecutionTime($"Decode {plan.Fit} wallpaper {plan.Width}x{plan.Height}"))
            pixels = WallpaperImageDecoder.Render(plan);

        using (DebugLog.ExecutionTime("Upload wallpaper to a surface"))
            return _wallpaperSurfaces[plan] = _compositionDevice.CreateSurfaceFromPixels(pixels, plan.Width, plan.Height);
    }

    // Decodes on a thread-pool thread ahead of time; only the upload to a surface happens on the UI thread.
    public void PrewarmWallpaperSurfaces (IReadOnlyCollection<WallpaperPlan> plans)
    {
        // Plans already cached or already being decoded are skipped, so repeated calls do not
        // queue the same decode twice.
        var missing = plans.Distinct()
                           .Where(it => !_wallpaperSurfaces.ContainsKey(it) &&
                                        !_wallpaperPrewarmsInFlight.Contains(it)).ToList();
        if (missing.Count == 0) return;
        foreach (var it in missing) _wallpaperPrewarmsInFlight.Add(it);

        Task.Run(() =>
        {
            foreach (var plan in missing)
            {
                byte[] pixels;
                using (DebugLog.ExecutionTime($"Prewarm decode {plan.Fit} wallpaper {plan.Width}x{plan.Height}"))
                    pixels = WallpaperImageDecoder.Render(plan);

                // The surface is created on the UI thread, the same thread that reads and writes
                // the caches, so the dictionaries are only touched there.
                Dispatcher.UIThread.Post(
                    () =>
                    {
                        // Cleared before the checks so a plan is no longer marked in flight even
                        // when its result is dropped.
                        _wallpaperPrewarmsInFlight.Remove(plan);
                        if (_disposed || _wallpaperSurfaces.ContainsKey(plan)) return; // disposed, or already rendered on demand

                        using (DebugLog.ExecutionTime($"Prewarm upload {plan.Width}x{plan.Height}"))
                            _wallpaperSurfaces[plan] = _compositionDevice.CreateSurfaceFromPixels(pixels, plan.Width, plan.Height);
                    });
            }
        });
    }

    public IDCompositionVisual CreateTaskbarVisual (TaskbarCapture taskbar, out IDCompositionSurface surface)
    {
        // Not cached: each capture gets a fresh surface that the caller receives through the out
        // parameter and owns.
        surface = _compositionDevice.CreateSurfaceFromPixels(taskbar.Pixels, taskbar.Width, taskbar.Height);
        var visual = _compositionDevice.CreateVisual();
        visual.SetContent(surface);
        return visual;
    }

    public RegionCover CaptureCover (ScreenRect previewOnScreen)
    {
        // The frozen region is captured at its current on-screen pixels; the width and height are
        // truncated to whole pixels.
        var surface = _compositionDevice.CreateSurfaceFromPixels(
            ScreenCapture.PremultipliedBgra(previewOnScreen),
            (int)previewOnScreen.Width, (int)previewOnScreen.Height);

        var visual = _compositionDevice.CreateVisual();
        visual.SetContent(surface);
        return new RegionCover(visual, surface);
    }

    public IDCompositionVisual CreateSolidVisual (Colour colour)
    {
        var visual = _compositionDevice.CreateVisual();
        visual.SetContent(SolidSurface(colour));
        return visual;
    }

    IDCompositionSurface SolidSurface (Colour colour)
    {
        if (_solidSurfaces.TryGetValue(colour, out var cached))
            return cached;

        // A 1x1 surface holds the colour; one surface per colour is shared by every visual of that
        // colour.
        return _solidSurfaces[colour] = _compositionDevice.CreateSurfaceFromPixels(colour.ToPremultipliedBgra(), 1, 1);
    }

    public IDCompositionSurface BitmapSurface (string key, int width, int height, Func<byte[]> render)
    {
        // The key alone identifies the cached surface; width, height and render are ignored on a
        // hit, so one key must always mean the same bitmap.
        if (_bitmapSurfaces.TryGetValue(key, out var cached))
            return cached;

        return _bitmapSurfaces[key] = _compositionDevice.CreateSurfaceFromPixels(render(), width, height);
    }


    public void Dispose()
    {
        // Set first so prewarm uploads posted after disposal are discarded instead of adding
        // surfaces nobody disposes.
        _disposed = true;
        foreach (var surface in _solidSurfaces.Values) surface.Dispose();
        foreach (var surface in _bitmapSurfaces.Values) surface.Dispose();
        foreach (var surface in _wallpaperSurfaces.Values) surface.Dispose();
    }
}

static class CompositionDeviceExtensions
{
    /// <summary>
    /// Passes true for the target's topmost flag.
    /// </summary>
    public static IDCompositionTarget CreateTarget (this CompositionDevice @this, Quaviren.Windowing.IWindow window)
        => @this.CreateTarget((IntPtr)window.Handle, true);
}
