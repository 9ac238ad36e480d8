using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Compze.Internals.Logging;
using Quaviren.Composition.Wallpapers;
using Quaviren.Core.Threading;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Foundation.Appearance;
using Quaviren.FoundationEX.AppearanceEX;
using Quaviren.Geometry;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;
using IDisposable = System.IDisposable;

namespace Quaviren.Composition;

public sealed class CompositionContentFactory : IDisposable
{
    bool _disposed;
    static readonly Compze.Internals.Logging.ILevelLogger DebugLog = Compze.Internals.Logging.CompzeLogger.For<CompositionContentFactory>().Debug();

    readonly CompositionDevice               _compositionDevice;
    readonly VirtualScreen                   _virtualScreen;
    readonly WallpaperPixelDiskCache         _wallpaperPixels;
    readonly IUiThread                       _uiThread;
    readonly Dictionary<Colour, IDCompositionSurface> _solidSurfaces  = new Dictionary<Colour, IDCompositionSurface>();
    readonly Dictionary<string, IDCompositionSurface>        _bitmapSurfaces = new Dictionary<string, IDCompositionSurface>();
    readonly Dictionary<WallpaperPlan, IDCompositionSurface> _wallpaperSurfaces = new Dictionary<WallpaperPlan, IDCompositionSurface>();
    readonly HashSet<WallpaperPlan> _wallpaperPrewarmsInFlight = new HashSet<WallpaperPlan>();

    public CompositionContentFactory (CompositionDevice compositionDevice, VirtualScreen virtualScreen, WallpaperPixelDiskCache wallpaperPixels, IUiThread uiThread)
    {
        _compositionDevice = compositionDevice;
        _virtualScreen = virtualScreen;
        _wallpaperPixels = wallpaperPixels;
        _uiThread = uiThread;
        // Once per session: entries no session touched for a month go, off the UI thread.
        Task.Run(_wallpaperPixels.PruneEntriesUntouchedForAMonth);
    }

    /// <summary>
    /// The picture decoded at <paramref name="size"/> for the monitor at
    /// <paramref name="monitorBounds"/>, over <paramref name="backgroundColour"/>.
    /// </summary>
    public IDCompositionVisual CreateWallpaperImageVisual (WallpaperImage image, Colour backgroundColour, PixelSize size, ScreenRect monitorBounds)
    {
        var visual  = _compositionDevice.CreateVisual();
        var surface = WallpaperSurface(WallpaperPlan.For(image, size, monitorBounds, _virtualScreen.Bounds, backgroundColour));
        visual.SetContent(surface);
        return visual;
    }

    // Each fit is determined by its plan, so the pixels are rendered once and reused.
    IDCompositionSurface WallpaperSurface (WallpaperPlan plan)
    {
        // A plan that is cached or finished prewarming returns without decoding again.
        if (_wallpaperSurfaces.TryGetValue(plan, out var cached))
            return cached;

        PremultipliedBgraPixelBuffer pixels;
        using (DebugLog.ExecutionTime($"Decode {plan.Fit} wallpaper {plan.Width}x{plan.Height}"))
            pixels = _wallpaperPixels.Render(plan);

        using (DebugLog.ExecutionTime("Upload wallpaper to a surface"))
            return _wallpaperSurfaces[plan] = _compositionDevice.CreateSurfaceFromPixels(pixels);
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
                PremultipliedBgraPixelBuffer pixels;
                using (DebugLog.ExecutionTime($"Prewarm decode {plan.Fit} wallpaper {plan.Width}x{plan.Height}"))
                    pixels = _wallpaperPixels.Render(plan);

                // The surface is created on the UI thread, the same thread that reads and writes
                // the caches, so the dictionaries are only touched there.
                _uiThread.Post(
                    () =>
                    {
                        // Cleared before the checks so a plan is no longer marked in flight even
                        // when its result is dropped.
                        _wallpaperPrewarmsInFlight.Remove(plan);
                        if (_disposed || _wallpaperSurfaces.ContainsKey(plan)) return; // disposed, or already rendered on demand

                        using (DebugLog.ExecutionTime($"Prewarm upload {plan.Width}x{plan.Height}"))
                            _wallpaperSurfaces[plan] = _compositionDevice.CreateSurfaceFromPixels(pixels);
                    });
            }
        });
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
        return _solidSurfaces[colour] = _compositionDevice.CreateSurfaceFromPixels(colour.ToSinglePixelBuffer());
    }

    public IDCompositionSurface BitmapSurface (string key, Func<PremultipliedBgraPixelBuffer> render)
    {
        // The key alone identifies the cached surface; render is ignored on a hit, so one key must
        // always mean the same bitmap. Its size is the size of what it renders.
        if (_bitmapSurfaces.TryGetValue(key, out var cached))
            return cached;

        return _bitmapSurfaces[key] = _compositionDevice.CreateSurfaceFromPixels(render());
    }

    /// <summary>Releases the surface cached under <paramref name="key"/>, if there is one.</summary>
    public void ReleaseBitmapSurface (string key)
    {
        if (_bitmapSurfaces.Remove(key, out var surface)) surface.Dispose();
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
