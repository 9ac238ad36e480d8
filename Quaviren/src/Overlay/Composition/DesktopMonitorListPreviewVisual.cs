using System;
using System.Collections.Generic;
using System.Linq;
using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Composition.Wallpapers;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Geometry;
using Quaviren.Geometry.CoordinateSystems;
using Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Overlay.Composition.Chrome;
using Quaviren.Overlay.Composition.Zoom;
using Quaviren.Settings.Animations;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using SharpGen.Runtime;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition;

/// <summary>
/// One grid cell's preview: per-monitor mirrors stacked under a frame, with a badge above it.
/// Window layers can be lifted above the frame for drags, or a subset ride can carry chosen windows
/// above it.
/// </summary>
public sealed class DesktopMonitorListPreviewVisual : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<DesktopMonitorListPreviewVisual>();
    private static readonly ILevelLogger DebugLog = Log.Debug();
    private readonly Vortice.DirectComposition.IDCompositionVisual _root;
    private readonly DesktopMonitorMirrorCache _desktopMonitorMirrorCache;
    private readonly WindowRegistry _windowRegistry;
    private readonly CompositionContentFactory _contentFactory;
    private readonly CompositionDevice _compositionDevice;
    private readonly IReadOnlyList<DesktopMonitor> _desktopMonitors;
    private readonly PreviewFrame _frame;
    private readonly DesktopBadge _badge;
    private readonly ScreenRect _mirroredRegion;

    private IReadOnlyList<DesktopMonitorMirror> _desktopMonitorMirrors = Array.Empty<DesktopMonitorMirror>();
    private Placement _placement;
    private SubsetRide? _ride;

    public Vortice.DirectComposition.IDCompositionVisual Root => _root;

    public DesktopMonitorListPreviewVisual(DesktopMonitorMirrorCache desktopMonitorMirrorCache,
        ScreenRect mirroredRegion,
        IReadOnlyList<DesktopMonitor> desktopMonitors,
        double cornerRadius,
        string badgeCaption, CompositionContentFactory contentFactory, CompositionDevice compositionDevice, WindowRegistry windowRegistry)
    {
        _windowRegistry = windowRegistry;
        _desktopMonitorMirrorCache = desktopMonitorMirrorCache;
        _mirroredRegion = mirroredRegion;
        _desktopMonitors = desktopMonitors;
        _contentFactory = contentFactory;
        _compositionDevice = compositionDevice;
        _root = _compositionDevice.CreateVisual();
        _frame = new PreviewFrame(contentFactory, mirroredRegion, cornerRadius, compositionDevice);
        _root.AddTopVisual(_frame.Visual);
        _badge = new DesktopBadge(contentFactory, badgeCaption, compositionDevice);
        // The badge sits directly above the frame, so the layers added later below the frame never
        // cover it.
        _root.AddVisualAbove(_badge.Visual, _frame.Visual);
    }

    // Wiring: takes this preview's mirrors (one per monitor) from the cache and places them on the
    // mirrored region. Their wallpaper, windows and taskbar layers go in BELOW the frame, in that order.
    public void Attach(ThirdPartyLiveWallpaper liveWallpaper)
    {
        // Mirrors come from a shared cache, so Detach returns them to idle rather than disposing
        // them.
        _desktopMonitorMirrors = _desktopMonitors.Select(_desktopMonitorMirrorCache.For).ToList();
        using (DebugLog.ExecutionTime($"attach {_desktopMonitorMirrors.Count} monitor mirror(s) (place)"))
        {
            foreach (var desktopMonitorMirror in _desktopMonitorMirrors)
            {
                desktopMonitorMirror.Place(_mirroredRegion);
                desktopMonitorMirror.ShowLiveWallpaper(liveWallpaper);
            }
        }

        // Each pass inserts just below the frame, so later passes land above earlier ones:
        // wallpaper at the bottom, then windows, then taskbar under the frame.
        foreach (var desktopMonitorMirror in _desktopMonitorMirrors)
            _root.AddVisualBelow(desktopMonitorMirror.WallpaperVisual, _frame.Visual);
        foreach (var desktopMonitorMirror in _desktopMonitorMirrors)
            _root.AddVisualBelow(desktopMonitorMirror.WindowsVisual, _frame.Visual);
        foreach (var desktopMonitorMirror in _desktopMonitorMirrors)
            _root.AddVisualBelow(desktopMonitorMirror.TaskbarVisual, _frame.Visual);
        // Uses whatever placement was last set; before any SetPlacement this is the default
        // Placement's scale.
        foreach (var desktopMonitorMirror in _desktopMonitorMirrors)
            desktopMonitorMirror.ShowWallpaper(_placement.Scale);
    }

    // Wiring: back to idle and out of the scene. Used when the overlay hides, so this session's
    // layers don't persist.
    public void Detach()
    {
        EndRide();
        foreach (var desktopMonitorMirror in _desktopMonitorMirrors)
        {
            _root.RemoveVisual(desktopMonitorMirror.WallpaperVisual);
            _root.RemoveVisual(desktopMonitorMirror.WindowsVisual);
            _root.RemoveVisual(desktopMonitorMirror.TaskbarVisual);
            desktopMonitorMirror.GoIdle();
        }
        // Emptied so a later SetPlacement or Detach does not touch mirrors this preview no longer
        // holds.
        _desktopMonitorMirrors = Array.Empty<DesktopMonitorMirror>();
    }

    // One plan per monitor, at the overlay's current on-screen scale. Monitors without a plan are skipped.
    public IEnumerable<WallpaperPlan> WallpaperPlansAtCurrentPlacement() =>
        _desktopMonitors.Select(d => _desktopMonitorMirrorCache.For(d).WallpaperPlanAt(_placement.Scale)).OfType<WallpaperPlan>();

    /// <summary>
    /// Wallpaper is re-decoded at the new scale before the transform changes, keeping it sharp at
    /// the size shown.
    /// </summary>
    public void SetPlacement(Placement placement)
    {
        _placement = placement;
        foreach (var desktopMonitorMirror in _desktopMonitorMirrors)
            desktopMonitorMirror.ShowWallpaper(placement.Scale);
        _root.SetTransform(placement.ToMatrix());
        _frame.SizeFor(placement.Scale);
        _badge.SizeFor(placement.Scale);
    }

    // Zoom dwell settled: decode wallpapers for the placement-plus-zoom scale, so the blown-up view is sharp.
    public void DecodeWallpaperForFullZoom(ZoomFit fit)
    {
        foreach (var desktopMonitorMirror in _desktopMonitorMirrors)
            desktopMonitorMirror.ShowWallpaper(_placement.Scale.CombinedWith(fit.Scale));
    }

    private IEnumerable<Vortice.DirectComposition.IDCompositionVisual> WindowLayers =>
        _desktopMonitorMirrors.Select(mirror => mirror.WindowsVisual);

    public bool IsRiding => _ride is not null;

    // Takes the riding windows into a live subset layer above the frame, read from readFrom (the
    // mirrored region by default); the staying windows remain in the layers under the frame. The offset
    // is in the same screen-px space as every layer here: (0,0) appears at their true place.
    // Re-callable: the old ride is dropped first.
    public void BeginRide(IReadOnlyList<RegistryWindow> riding, IReadOnlyList<RegistryWindow> staying, MirroredRegionOffset appearAt = default, ScreenRect? readFrom = null)
    {
        // The subset is shown and on screen before the riding windows leave the lower layers, so
        // they are never missing from both for a frame.
        EndRide();
        _ride = new SubsetRide(riding, readFrom ?? _mirroredRegion, appearAt, _compositionDevice, _windowRegistry);
        _root.AddVisualAbove(_ride.Visual, _frame.Visual);
        // Commit the subset and wait until it is on screen, then drop the riding windows from the
        // layers below the frame.
        _compositionDevice.Commit();
        _compositionDevice.WaitUntilCommittedFrameIsOnScreen();
        foreach (var desktopMonitorMirror in _desktopMonitorMirrors) desktopMonitorMirror.ShowWindows(staying);
        // Also clears any leftover offsets on the lower layers and puts them back under the frame.
        RestWindowsUnderFrame();
        Log.Info($"ride BEGIN: riding={riding.Count} staying={staying.Count}");
    }

    public void EndRide()
    {
        // Safe to call when no ride is live; Detach and BeginRide rely on that.
        if (_ride is null) return;
        _root.RemoveVisual(_ride.Visual);
        _ride.Dispose();
        _ride = null;
        Log.Info("ride END");
    }

    // A drag touches this row: every window layer is restacked above the frame, so the moving
    // window draws above the frame. RestWindowsUnderFrame puts them back. Visual-tree order only --
    // no offsets.
    public void LiftForDrag()
    {
        foreach (var content in WindowLayers) PlaceLifted(content);
    }

    public void RestWindowsUnderFrame()
    {
        foreach (var content in WindowLayers)
        {
            // A layer's offset is transient ride state, written directly and persisting until re-placed.
            // So reset to 0 here, where the layer goes back under the frame, or a stale offset would
            // strand the layer off the frame.
            content.SetOffsetX(0f);
            content.SetOffsetY(0f);
            PlaceFramed(content);
        }
    }

    // Restacking a layer: remove it, then re-add it just above the frame, or just below the
    // taskbar layers (which sit under the frame). Visual-tree order only; nothing here writes an offset.
    private void PlaceFramed(Vortice.DirectComposition.IDCompositionVisual content) => Restack(content, _desktopMonitorMirrors[0].TaskbarVisual, above: false);
    private void PlaceLifted(Vortice.DirectComposition.IDCompositionVisual content) => Restack(content, _frame.Visual, above: true);
    private void Restack(Vortice.DirectComposition.IDCompositionVisual content, Vortice.DirectComposition.IDCompositionVisual reference, bool above)
    {
        _root.RemoveVisual(content);
        if (above) _root.AddVisualAbove(content, reference);
        else _root.AddVisualBelow(content, reference);
    }

    // SetWindowsOffset / AnimateWindows route to the ride's subset layer when one is live, else
    // to the raw windows layers. Same OFFSET model as every other displacement.
    public void SetWindowsOffset(MirroredRegionOffset delta)
    {
        if (_ride is { } ride) { ride.PlaceAt(delta); return; }
        foreach (var content in WindowLayers)
        {
            content.SetOffsetX((float)delta.Right);
            content.SetOffsetY((float)delta.Down);
        }
    }

    public void AnimateWindows(MirroredRegionOffset from, MirroredRegionOffset to, AnimationStyle style)
    {
        if (_ride is { } ride) { ride.AnimateOffset(from, to, style); return; }
        // Both curves share one style, so the axes move in step; the layers keep running them
        // after the handles are released.
        using var offsetX = CompositionAnimation.CreateCurve(_compositionDevice, from.Right, to.Right, style);
        using var offsetY = CompositionAnimation.CreateCurve(_compositionDevice, from.Down, to.Down, style);
        foreach (var content in WindowLayers)
        {
            content.SetOffsetX(offsetX);
            content.SetOffsetY(offsetY);
        }
    }

    // Shows just these windows in every monitor's windows layer.
    public void Show(IReadOnlyList<RegistryWindow> include)
    {
        foreach (var desktopMonitorMirror in _desktopMonitorMirrors) desktopMonitorMirror.ShowWindows(include);
    }
    
    // After a committed move: refresh each monitor mirror's taskbar and live wallpaper, which the
    // move may have changed.
    public void RefreshTaskbarsAndLiveWallpaper(ThirdPartyLiveWallpaper liveWallpaper)
    {
        // Zip pairs mirrors with monitors by position, matching the order Attach built them in;
        // after Detach the mirror list is empty and nothing is refreshed.
        foreach (var (desktopMonitorMirror, desktopMonitor) in _desktopMonitorMirrors.Zip(_desktopMonitors))
        {
            desktopMonitorMirror.ShowTaskbar(desktopMonitor.Taskbar);
            desktopMonitorMirror.ShowLiveWallpaper(liveWallpaper);
        }
    }

    // Chrome drawn ON the preview -- the desktop badge -- faded as one, by a scalar or an opacity animation.
    private IEnumerable<Vortice.DirectComposition.IDCompositionVisual> ChromeOverPreview { get {
            yield return _badge.Visual;
        } }

    public void SetChromeOverPreviewOpacity(float opacity)
    {
        foreach (var visual in ChromeOverPreview) visual.SetOpacity(opacity);
    }

    public void FadeChromeOverPreview(Vortice.DirectComposition.IDCompositionAnimation opacity)
    {
        foreach (var visual in ChromeOverPreview) visual.SetOpacity(opacity);
    }

    // The frame's outline opacity: a scalar, or an animation.
    public void SetOutlineOpacity(float opacity) => _frame.Visual.SetOpacity(opacity);
    public void FadeOutline(Vortice.DirectComposition.IDCompositionAnimation opacity) => _frame.Visual.SetOpacity(opacity);

    public void SetBadge(string caption) => _badge.SetCaption(caption);

    /// <summary>
    /// The ride's mirror is released last, after the root that held it.
    /// </summary>
    public void Dispose()
    {
        _root.Dispose();
        _frame.Dispose();
        _badge.Dispose();
        _ride?.Dispose();
    }
}
