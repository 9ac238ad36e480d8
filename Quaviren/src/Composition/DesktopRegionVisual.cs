using System.Linq;
using Compze.Internals.Logging;
using Quaviren.Composition.Animations;
using Quaviren.Composition.Chrome;
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops;
using Quaviren.Geometry;
using Quaviren.Geometry.IDCompositionVisualSpace;
using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;
using Vortice.DirectComposition;
using static VorticeEX.DirectCompositionEX.IDCompositionVisualEX;

namespace Quaviren.Composition;

/// <summary>
/// One desktop's cell of the Set Up grid: a <see cref="RegionFrame"/> on
/// a root visual, with a live mirror of each of the desktop's monitors
/// beneath it.
/// </summary>
internal sealed class DesktopRegionVisual : IDisposable
{
    static readonly ILogger Log = CompzeLogger.For<DesktopRegionVisual>();
    static readonly ILevelLogger DebugLog = Log.Debug();

    private readonly IDCompositionVisual _root;
    private readonly DesktopMonitorMirrorCache _desktopMonitorMirrorCache;
    private readonly IReadOnlyList<DesktopMonitor> _desktopMonitors;
    private readonly RegionFrame _frame;
    private readonly DesktopBadge _badge;
    private readonly ScreenRect _source;
    private IReadOnlyList<DesktopMonitorMirror> _desktopMonitorMirrors = [];
    private Placement _placement;
    private WindowListMirror? _ridingPreview;

    public IDCompositionVisual Root => _root;

    public DesktopRegionVisual(
        DesktopMonitorMirrorCache desktopMonitorMirrorCache,
        ScreenRect source,
        IReadOnlyList<DesktopMonitor> desktopMonitors,
        bool isCurrent,
        double cornerRadius,
        string badgeCaption)
    {
        _desktopMonitorMirrorCache = desktopMonitorMirrorCache;
        _source = source;
        _desktopMonitors = desktopMonitors;
        _root = App.CompositionDevice.CreateVisual();

        // The frame is full size; the placement transforms the root.
        _frame = new RegionFrame(
            desktopMonitorMirrorCache.ContentFactory,
            source,
            isCurrent,
            cornerRadius);
        _root.AddTopVisual(_frame.Visual);
        // The wash sits directly above the frame.
        _root.AddVisualAbove(_frame.WashVisual, _frame.Visual);

        _badge = new DesktopBadge(desktopMonitorMirrorCache.ContentFactory, badgeCaption);
        _root.AddVisualAbove(_badge.Visual, _frame.WashVisual);
    }

    public void Attach()
    {
        // Mirrors come from the cache, so a cell re-attached after Detach gets the same mirror
        // objects for the same monitors rather than new ones.
        _desktopMonitorMirrors = _desktopMonitors.Select(_desktopMonitorMirrorCache.For).ToList();
        using (DebugLog.ExecutionTime($"attach {_desktopMonitorMirrors.Count} monitor mirror(s) (place)"))
            foreach (var mirror in _desktopMonitorMirrors)
                mirror.Place(_source);
        // The three loops add every wallpaper, then every windows group, then every taskbar, each
        // directly below the frame, so each later group stacks above the earlier ones: taskbars
        // over windows over wallpapers, all under the frame.
        foreach (var mirror in _desktopMonitorMirrors)
            _root.AddVisualBelow(mirror.WallpaperVisual, _frame.Visual);
        foreach (var mirror in _desktopMonitorMirrors)
            _root.AddVisualBelow(mirror.WindowsVisual, _frame.Visual);
        foreach (var mirror in _desktopMonitorMirrors)
            _root.AddVisualBelow(mirror.TaskbarVisual, _frame.Visual);

        // Wallpapers land last.
        foreach (var mirror in _desktopMonitorMirrors)
            mirror.ShowWallpaper(_placement.ScaleX, _placement.ScaleY);
    }

    public void Detach()
    {
        // A riding preview is added to _root as well, so it has to leave the tree before the
        // mirrors do.
        EndRide();
        foreach (var mirror in _desktopMonitorMirrors)
        {
            _root.RemoveVisual(mirror.WallpaperVisual);
            _root.RemoveVisual(mirror.WindowsVisual);
            _root.RemoveVisual(mirror.TaskbarVisual);
            // Deactivate runs after the visuals leave this root, since a cached mirror can later
            // be attached to another cell.
            mirror.Deactivate();
        }
        _desktopMonitorMirrors = [];
    }

    /// <summary>Applies the overlay geometry: transforms the root and
    /// sizes the frame and badge for the placement's scale.</summary>
    public void SetPlacement(Placement placement)
    {
        // Stored before anything else so a later Attach or DecodeWallpaperForFullZoom uses this
        // scale and not the previous one.
        _placement = placement;
        // Show the wallpapers at the placement's scale.
        foreach (var mirror in _desktopMonitorMirrors)
            mirror.ShowWallpaper(placement.ScaleX, placement.ScaleY);
        _root.SetTransform(placement.ToMatrix());
        _frame.SizeFor(placement.ScaleX, placement.ScaleY);
        _badge.SizeFor(placement.ScaleX, placement.ScaleY);
    }

    /// <summary>
    /// Shows the wallpapers at the zoomed view's full scale: the
    /// placement's scale times the <see cref="ZoomFit"/>'s.
    /// </summary>
    public void DecodeWallpaperForFullZoom(ZoomFit fit)
    {
        // Example: a placement scale of 0.25 and a fit scale of 4 decode at 1.0, the monitor's own
        // size.
        foreach (var mirror in _desktopMonitorMirrors)
            mirror.ShowWallpaper(
                _placement.ScaleX * fit.ScaleX,
                _placement.ScaleY * fit.ScaleY);
    }

    // ── Living preview ─────────────────────────

    /// <summary>What the ride moves — the integrated preview's list
    /// while one is riding, else each monitor's own windows group.</summary>
    private IEnumerable<IDCompositionVisual> Riders =>
        _ridingPreview is { } ridingPreview
            ? [ridingPreview.Visual]
            : WindowLayers;

    /// <summary>Each monitor's own windows group, in mirror order.</summary>
    private IEnumerable<IDCompositionVisual> WindowLayers =>
        _desktopMonitorMirrors.Select(static mirror => mirror.WindowsVisual);

    /// <summary>True while the integrated preview is riding.</summary>
    public bool IsRiding => _ridingPreview is not null;

    /// <summary>
    /// The integrated preview: one list of the riding windows, shown
    /// above the frame (or, when floating, above its wash), while the
    /// per-monitor mirrors show only the staying windows. Detach and
    /// <see cref="EndRide"/> discard it.
    /// </summary>
    public void BeginRide(
        IReadOnlyList<Window> riding,
        IReadOnlyList<Window> staying,
        bool floating,
        VisualOffset appearAt = default,
        ScreenRect? readFrom = null)
    {
        // Only one preview rides at a time; beginning again discards the previous one first.
        EndRide();
        _ridingPreview = new WindowListMirror(App.CompositionDevice);
        // Read the riding windows from the given area, else from the
        // cell's own source.
        _ridingPreview.Show(riding, readFrom ?? _source);
        _root.AddVisualAbove(
            _ridingPreview.Visual,
            floating ? _frame.WashVisual : _frame.Visual);
        // The riding list is on screen before the mirrors stop showing
        // the riding windows, so nothing flashes.
        SetWindowsOffset(appearAt);
        // The commit and the wait for it to reach the screen must both come before the mirrors
        // drop the riding windows. Without them, for a frame, neither the preview nor the mirrors
        // would show those windows.
        App.CompositionDevice.Commit();
        App.CompositionDevice.WaitUntilCommittedFrameIsOnScreen();
        foreach (var mirror in _desktopMonitorMirrors)
            mirror.ShowWindows(staying);
        // Settle the window groups back under the frame.
        RestWindowsUnderFrame();
        Log.Info(
            $"ride BEGIN: riding={riding.Count} staying={staying.Count} floating={floating}");
    }

    public void EndRide()
    {
        if (_ridingPreview is null)
            return;
        // Removal comes before Dispose, so the root never holds a disposed visual.
        _root.RemoveVisual(_ridingPreview.Visual);
        _ridingPreview.Dispose();
        _ridingPreview = null;
        Log.Info("ride END");
    }

    /// <summary>
    /// The drag lift: raises every window group above the frame and its
    /// wash.
    /// </summary>
    public void LiftForDrag()
    {
        foreach (var layer in WindowLayers)
            PlaceFloating(layer);
    }

    /// <summary>
    /// Resets each window group's offset and puts it back under the
    /// frame.
    /// </summary>
    public void RestWindowsUnderFrame()
    {
        foreach (var layer in WindowLayers)
        {
            layer.SetOffsetX(0);
            layer.SetOffsetY(0);
            PlaceFramed(layer);
        }
    }

    /// <summary>Back under this cell's taskbars, so under its frame and wash.</summary>
    private void PlaceFramed(IDCompositionVisual content)
    {
        Restack(content, _desktopMonitorMirrors[0].TaskbarVisual, above: false);
    }

    /// <summary>Above this cell's frame, below its wash, while offset
    /// animations play.</summary>
    private void PlaceGlidingIn(IDCompositionVisual content)
    {
        Restack(content, _frame.Visual, above: true);
    }

    /// <summary>Above the frame and its wash (the drag lift, and the
    /// floating ride).</summary>
    private void PlaceFloating(IDCompositionVisual content)
    {
        Restack(content, _frame.WashVisual, above: true);
    }

    private void Restack(IDCompositionVisual content, IDCompositionVisual reference, bool above)
    {
        // Removing first lets a visual already in the root be restacked; adding a visual that is
        // already a child would put it in the tree twice.
        _root.RemoveVisual(content);
        if (above)
            _root.AddVisualAbove(content, reference);
        else
            _root.AddVisualBelow(content, reference);
    }

    /// <summary>Sets the riders' offset; the stack is untouched.</summary>
    public void SetWindowsOffset(VisualOffset delta)
    {
        foreach (var layer in Riders)
        {
            layer.SetOffsetX(delta.DeltaX);
            layer.SetOffsetY(delta.DeltaY);
        }
    }

    /// <summary>Animates the riders' offset from one value to another
    /// under a curve, placing them above the frame and below its
    /// wash while they glide.</summary>
    public void AnimateWindows(
        VisualOffset from,
        VisualOffset to,
        AnimationStyle style)
    {
        // The curves are disposed at scope end, after SetOffsetX/SetOffsetY have been handed them,
        // so the visuals keep running the animation.
        using var x = CompositionAnimation.Curve(from.DeltaX, to.DeltaX, style);
        using var y = CompositionAnimation.Curve(from.DeltaY, to.DeltaY, style);
        foreach (var layer in Riders)
        {
            // Restacking happens before the offsets are set, so each layer glides above the frame
            // but under the wash.
            PlaceGlidingIn(layer);
            layer.SetOffsetX(x);
            layer.SetOffsetY(y);
        }
    }

    /// <summary>
    /// Shows only the given windows in this desktop's monitor mirrors
    /// and hides the rest. Call again with the whole list to restore
    /// the layer.
    /// </summary>
    public void Show(IReadOnlyList<Window> include)
    {
        foreach (var mirror in _desktopMonitorMirrors)
            mirror.ShowWindows(include);
    }

    /// <summary>
    /// Refreshes each monitor mirror's taskbar and live wallpaper from
    /// its desktop monitor.
    /// </summary>
    public void RefreshTaskbarsAndLiveWallpaper()
    {
        // Zip pairs by index and stops at the shorter list, so before Attach, or after Detach,
        // nothing is refreshed.
        foreach (var (mirror, desktopMonitor) in _desktopMonitorMirrors.Zip(_desktopMonitors))
        {
            mirror.ShowTaskbar(desktopMonitor.Taskbar);
            mirror.ShowLiveWallpaper(desktopMonitor.LiveWallpaper);
        }
    }

    /// <summary>Marks whether this cell is the current desktop's.</summary>
    public void SetCurrent(bool isCurrent)
    {
        _frame.SetCurrent(isCurrent);
    }

    private IEnumerable<IDCompositionVisual> ChromeOverPreview =>
        [_frame.WashVisual, _badge.Visual];

    /// <summary>
    /// Sets the opacity of the wash and badge over the preview.
    /// </summary>
    public void SetChromeOverPreviewOpacity(float opacity)
    {
        foreach (var visual in ChromeOverPreview)
            SetOpacity(visual, opacity);
    }

    /// <summary>Animates the opacity of the wash and badge over the
    /// preview.</summary>
    public void FadeChromeOverPreview(IDCompositionAnimation opacity)
    {
        foreach (var visual in ChromeOverPreview)
            SetOpacity(visual, opacity);
    }

    private static void SetOpacity(IDCompositionVisual visual, float opacity)
    {
        // Opacity is set through IDCompositionVisual3, which is obtained by querying the visual
        // for it; the queried interface is released at once.
        using var visual3 = visual.QueryInterface<IDCompositionVisual3>();
        visual3.SetOpacity(opacity);
    }

    private static void SetOpacity(IDCompositionVisual visual, IDCompositionAnimation opacity)
    {
        using var visual3 = visual.QueryInterface<IDCompositionVisual3>();
        visual3.SetOpacity(opacity);
    }

    public void SetBadge(string caption)
    {
        _badge.SetCaption(caption);
    }

    public void Dispose()
    {
        // The riding preview, the frame and the badge are disposed separately from the root, as
        // the root owns none of them.
        _root.Dispose();
        _frame.Dispose();
        _badge.Dispose();
        _ridingPreview?.Dispose();
    }
}
