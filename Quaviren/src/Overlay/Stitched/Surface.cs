using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Composition.Animations;
using Quaviren.Composition.Chrome;
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops;
using Quaviren.Desktops.Grid;
using Quaviren.Geometry;
using Quaviren.Geometry.IDCompositionVisualSpace;
using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Overlay.Interaction;
using Quaviren.Settings;
using Quaviren.Windowing;
using System.Numerics;
using Vanara.PInvoke;

namespace Quaviren.Overlay.Stitched;

/// <summary>Lays one screen's previews out as a mirrored grid over that screen — each a snapshot mirroring every window on that desktop.</summary>
internal sealed partial class Surface : IOverlaySurface
{
    private static readonly ILevelLogger InfoLog = CompzeLogger.For<Surface>().Info();

    private readonly DesktopMonitorMirrorCache _cache;
    private readonly SurfaceScene _scene;
    private readonly GridZoom _zoom;
    private readonly VirtualScreen _screen;
    private readonly GridShape _shape;
    private readonly RegionStyle _style;
    private readonly ScreenGrid _grid;
    private readonly DragHighlight _highlight;
    private readonly FocusRing _focusRing;
    private readonly SearchHud _searchHud;
    private readonly DropSettle _dropSettle;
    private readonly DragGesture _drag;
    private readonly KeyboardNavigation _keyboard;
    private readonly DesktopSearch _search;
    private readonly Action _onDismiss;
    private OverlayRect _area;

    public IReadOnlyList<DesktopPreview> Previews => _grid.Previews;

    public Surface(DesktopMonitorMirrorCache cache, IWindow host, RegionStyle style,
        VirtualScreen screen, DesktopGrid desktops,
        Action<Desktops.Desktop> onActivate, Func<DesktopDrop, PendingDrop> onDrop, Action onDismiss,
        bool wrap)
    {
        _cache   = cache;
        var content = cache.ContentFactory;

        _scene = new SurfaceScene(host);
        _zoom  = new GridZoom(_scene);
        _screen  = screen;
        _shape   = desktops.Shape;
        _style   = style;
        _onDismiss = onDismiss;
        _dropSettle = new DropSettle(_scene, content, _screen);

        List<DesktopPreview> previews;
        using (InfoLog.ExecutionTime($"build {desktops.Desktops.Count} desktop previews"))
            previews = desktops.Desktops.Select(AddPreview).ToList();
        _grid = new ScreenGrid(_screen, previews);

        _highlight = new DragHighlight(content);
        _scene.AddOverlay(_highlight);
        _focusRing = new FocusRing(content, _style.CornerRadius);
        _scene.AddOverlay(_focusRing);
        _searchHud = new SearchHud(content);
        _scene.AddOverlay(_searchHud);

        _drag     = new DragGesture(this, _screen, onActivate, onDrop);
        _keyboard = new KeyboardNavigation(this, _shape, wrap, onActivate);
        _search   = new DesktopSearch(this, _keyboard);
    }

    /// <summary>
    /// Only the desktop count is compared, so a grid is stale when desktops are added or removed,
    /// not when the screen argument differs.
    /// </summary>
    public bool IsStaleFor(VirtualScreen screen, DesktopGrid desktops) => _grid.Previews.Count != desktops.Desktops.Count;

    /// <summary>
    /// Returns the first preview whose bounds contain the point, or null when the point falls
    /// between previews.
    /// </summary>
    public DesktopPreview? PreviewAt(OverlayPoint p) => _grid.Previews.FirstOrDefault(it => it.Bounds.Contains(p));

    // --- zoom ----------------------------------------------------------------

    /// <summary>Wraps the previews zoomed in on the current desktop, ready for the reveal to zoom out of.</summary>
    public void PrepareReveal()
    {
        // The zoom wraps every preview with the current desktop's as focus; this throws if no
        // desktop is current.
        _zoom.Wrap(ZoomGroups(CurrentPreview()), true);
        _scene.Commit();
    }

    /// <summary>Zooms out to the grid; <paramref name="onSettled"/> runs once the zoom has been unwrapped.</summary>
    public void PlayReveal(Action onSettled)
    {
        // Unwrapping happens before onSettled, so the caller sees the grid laid out without the
        // zoom wrapper.
        _zoom.Animate(false, AppSettings.Current.OverlayOpenZoom, () =>
        {
            _zoom.Unwrap();
            onSettled();
        });
    }

    /// <summary>Hides the chrome and zooms into the target's preview; <paramref name="onConcealReady"/> runs when the zoom ends.</summary>
    public void PlayClose(DesktopId? target, Action onConcealReady)
    {
        _focusRing.Hide();
        _searchHud.Hide();
        // Chrome is hidden before wrapping so the ring and search do not ride the zoom into the
        // target preview.
        _zoom.Wrap(ZoomGroups(FocusPreview(target)), false);
        _zoom.Animate(true, AppSettings.Current.OverlayCloseZoom, () =>
        {
            // Here onConcealReady runs before the unwrap, unlike the reveal, so the caller can
            // hide the overlay while the preview still fills the screen.
            onConcealReady();
            _zoom.Unwrap();
        });
    }

    public void AbortZoom() => _zoom.Abort();

    private IReadOnlyList<ZoomGroup> ZoomGroups(DesktopPreview focus)
    {
        // The zoom fills the area the grid covers on this screen, and the focus preview's content
        // is fitted to fill that same area.
        var area = _grid.FillArea(new SurfaceProjection(_screen, _area));
        return [new ZoomGroup(_grid.Previews.Select(it => it.Visual).ToList(), focus.Visual, area,
            ZoomFit.FillingWith(focus.ContentBounds, area))];
    }

    /// <summary>
    /// The current desktop's preview — the zoom's focus group on reveal, which happens before the first
    /// <see cref="ShowFocus"/>.
    /// </summary>
    private DesktopPreview CurrentPreview() => _grid.Previews.First(it => it.Desktop.IsCurrent);

    /// <summary>
    /// The preview the close zooms into: the target desktop's, or without a target the current desktop's.
    /// </summary>
    private DesktopPreview FocusPreview(DesktopId? target) => target is { } id
        ? _grid.Previews.First(it => it.Desktop.Id == id)
        : CurrentPreview();

    public void Commit() => _scene.Commit();

    /// <summary>Waits for the compositor to present the committed frame — for bracketing a batch of
    /// synchronous window work with frames known to be on screen. See <see cref="CompositionDevice.WaitUntilCommittedFrameIsOnScreen"/>.</summary>
    public void WaitUntilCommittedFrameIsOnScreen() => App.CompositionDevice.WaitUntilCommittedFrameIsOnScreen();

    /// <summary>
    /// Called once the window is shown and the overlay has settled — after whichever reveal path ran.
    /// </summary>
    public void OnRevealed(bool animateFocusRing)
    {
        // Any search left over from a previous showing is dropped before focus settles on the
        // current desktop.
        _search.Abandon();
        if (animateFocusRing)
            _keyboard.FadeInCurrent();
        else
            _keyboard.FocusCurrent();
    }

    public void MoveFocus(Geometry.Direction direction)
    {
        // Arrowing leaves search mode, so later typing starts a new query instead of extending the
        // old one.
        _search.Abandon();
        _keyboard.MoveFocus(direction);
    }

    public void ActivateFocused() => _keyboard.ActivateFocused();

    // --- type-to-search ------------------------------------------------------

    public bool IsSearching => _search.IsActive;
    public bool TypeIntoSearch(string text) => _search.Type(text);
    public void BackspaceSearch() => _search.Backspace();
    public void DismissOrClearSearch()
    {
        // Escape clears an active search first; only a second press with no search dismisses the
        // overlay.
        if (_search.IsActive)
        {
            _search.Cancel();
            return;
        }
        _onDismiss();
    }

    // --- mouse ---------------------------------------------------------------

    public bool BeginPress(OverlayPoint p) => _drag.Press(p);
    public void DragTo(OverlayPoint p) => _drag.Move(p);
    public bool EndPress(OverlayPoint p) => _drag.Release(p);
    public void CancelDrag() => _drag.Cancel();

    /// <summary>Shows the ring and applies the state unanimated — when the layout changes under it, the content is being laid out in the same breath.</summary>
    public void ShowFocus(DesktopPreview preview)
    {
        _focusRing.Show(preview.Bounds);
        _focusRing.MakeSteady();
        _scene.Commit();
    }

    /// <summary>
    /// Shows the ring at its resting state and fades that state in from 0 — for destinations arrowed to,
    /// where the layout is not changing, so the display transform does not animate the ring's arrival.
    /// </summary>
    public void FadeInFocus(DesktopPreview preview)
    {
        _focusRing.Show(preview.Bounds);
        using var fadeIn = CompositionAnimation.Curve(0, 1, AppSettings.Current.FocusRingFadeIn);
        _focusRing.FadeIn(fadeIn);
        _scene.Commit();
    }

    public void ShowSearch(string query)
    {
        _searchHud.Show(query, PointerMonitorArea());
        _scene.Commit();
    }
    public void HideSearch()
    {
        _searchHud.Hide();
        _scene.Commit();
    }

    public void DragMove(DesktopPreview dragged, OverlayPoint delta, DesktopPreview? target)
    {
        dragged.DragWindowsBy(delta);
        if (target is null) _highlight.Hide();
        else _highlight.Show(target.Bounds);
        _scene.Commit();
    }

    public void EndDrag(DesktopPreview dragged)
    {
        // A preview still riding arrivals from a settle drops the ride; otherwise its dragged
        // windows snap back to their layout offsets.
        if (dragged.IsRiding) dragged.CancelRide();
        else dragged.ResetWindows();
        _highlight.Hide();
        _scene.Commit();
    }

    /// <summary>Glides both previews onto their outcomes; <paramref name="commit"/> runs once the longest glide has settled.</summary>
    public void SettleDrop(DesktopPreview source, DesktopPreview target, DropOutcome outcome,
        OverlayPoint releaseDelta, Action commit)
    {
        // Flushing first ends any earlier settle so its commit runs before this drop's previews
        // begin new rides.
        _dropSettle.Flush();
        // Offset from the source preview's top-left to the target's, in overlay units. Source at
        // (100, 50) and target at (400, 50) gives (300, 0).
        var toTarget = new OverlayPoint(target.Bounds.Left - source.Bounds.Left,
            target.Bounds.Top - source.Bounds.Top);
        // Raised so the arrivals gliding into the target draw above the neighbouring previews they
        // cross.
        _scene.Raise(target.Visual);
        GlidePreview(target, outcome.Target, outcome.Source.Windows, source,
            new OverlayPoint(releaseDelta.X - toTarget.X, releaseDelta.Y - toTarget.Y));
        GlidePreview(source, outcome.Source, outcome.Target.Windows, target, toTarget);
        _highlight.Hide();
        _scene.Commit();
        // Nothing was added to the settle when neither preview received windows, so the commit
        // runs at once.
        if (_dropSettle.HasGliding)
        {
            _dropSettle.Arm(commit,
                AppSettings.Current.WindowDropSettleAnimates ? AppSettings.Current.WindowDropSettle.Duration : TimeSpan.Zero);
        }
        else
            commit();
    }

    /// <summary>
    /// Glides the dragged preview back home after a drag onto this same desktop across monitors.
    /// <paramref name="releaseDelta"/> is where it was dropped; <paramref name="commit"/> runs once the glide
    /// has settled. Without settling, it runs at once.
    /// </summary>
    public void SettleMonitorMove(DesktopPreview dragged, DropArrivals moved, OverlayPoint releaseDelta,
        Action commit)
    {
        // Both preview arguments are the dragged one, so the grid-position difference is zero and
        // the whole screen displacement counts as the move.
        SettleDraggedPreview(dragged, releaseDelta, SettleRest(moved.SettleTranslation, dragged, dragged), commit);
    }

    /// <summary>
    /// Glides a refused drag's windows from where they were released back to where they started.
    /// </summary>
    public void SettleBack(DesktopPreview dragged, OverlayPoint releaseDelta)
    {
        // A zero rest sends the windows back to their own place in the preview, and with a null
        // commit only the drag is closed.
        SettleDraggedPreview(dragged, releaseDelta, new VisualOffset(), null);
    }

    /// <summary>
    /// Hands a preview what a drop sent it: the windows it keeps stay, the arriving ones ride in from where
    /// they were released and ease onto their rest. With nothing arriving, it just lets go of what it gave.
    /// </summary>
    private void GlidePreview(DesktopPreview preview, DropArrivals receives,
        IReadOnlyList<ManagedWindow> gives, DesktopPreview comingFrom, OverlayPoint releaseDelta)
    {
        // The windows that stay: everything on this desktop except those it gives away and those
        // it receives.
        List<ManagedWindow> left = preview.Desktop.Windows().Where(window =>
            !gives.Contains(window) && !receives.Windows.Contains(window)).ToList();
        if (receives.Count == 0)
        {
            preview.ReleaseGivenWindows(left);
            return;
        }

        bool animates = AppSettings.Current.WindowDropSettleAnimates;
        VisualOffset rest = SettleRest(receives.SettleTranslation, preview, comingFrom);
        // A sudden move stitches in at its settled place instead of at the release and then jumping: its first
        // mirrored frame is already where it will be, so the settle has nothing extra to undo.
        VisualOffset fromSourcePosition = animates ? preview.ToSourceOffset(releaseDelta) : rest;
        // The ride is begun before the animation so the arriving windows already exist at the
        // start offset when the glide is set up.
        preview.BeginRide(receives.Windows, left, comingFrom.Source, fromSourcePosition);
        if (animates)
            preview.AnimateWindowsToRest(fromSourcePosition, rest, AppSettings.Current.WindowDropSettle);
        // Tracked even without animating, so the settle layout waits out a sudden move too.
        _dropSettle.Add(preview);
    }

    /// <summary>
    /// Glides a dragged preview's windows from <paramref name="releaseDelta"/> to where its home area is now, then
    /// closes the drag: one committed layout running the glide, after which <paramref name="commit"/> puts the
    /// windows where the rest of the scene already lays them.
    /// </summary>
    private void SettleDraggedPreview(DesktopPreview dragged, OverlayPoint releaseDelta, VisualOffset rest,
        Action? commit)
    {
        if (!AppSettings.Current.WindowDropSettleAnimates)
        {
            // Without animation the commit runs before EndDrag, so the windows are already in
            // their new places when the drag's offsets are reset.
            commit?.Invoke();
            EndDrag(dragged);
            return;
        }
        dragged.AnimateWindowsToRest(dragged.ToSourceOffset(releaseDelta), rest, AppSettings.Current.WindowDropSettle);
        _dropSettle.Add(dragged);
        // Arm takes the commit even when null, so a refused drag's settle still ends the drag
        // after the glide's duration.
        _dropSettle.Arm(commit, AppSettings.Current.WindowDropSettle.Duration);
        _highlight.Hide();
        _scene.Commit();
    }

    /// <summary>
    /// Moves a settling snapshot's windows onto where the drag put them. <paramref name="moveDisplacement"/>
    /// is how far the grab moved between its desktop and the one it landed on; whatever part of that lies
    /// between the two grid positions is a rearrangement rather than a move, and is left out: the drawn
    /// content keeps its old stacking, and the layout gives it a new cell at the settle's end, finishing
    /// there without a step.
    /// </summary>
    private static VisualOffset SettleRest(ScreenOffset moveDisplacement, DesktopPreview into, DesktopPreview from)
    {
        // Subtracts the grid offset between the two desktops' source rectangles from the grab's
        // displacement. A displacement of (1920, 0) between sources 1920 apart leaves (0, 0).
        var net = moveDisplacement.Minus(into.Source.TopLeft - from.Source.TopLeft);
        return new VisualOffset((float)net.DeltaX, (float)net.DeltaY);
    }

    // --- attach / detach -----------------------------------------------------

    public void Attach()
    {
        foreach (var preview in _grid.Previews) preview.Attach();
    }

    /// <summary>Flushes any settle, hides the focus ring and the search, and detaches every preview.</summary>
    public void Deactivate()
    {
        // Flushing first runs any pending drop commit before previews detach, so no settle fires
        // against a detached preview.
        _dropSettle.Flush();
        HideFocus();
        HideSearch();
        foreach (var preview in _grid.Previews) preview.Detach();
    }

    public void RefreshAllPreviews()
    {
        foreach (var preview in _grid.Previews) preview.Refresh();
    }

    public void RefreshMembership()
    {
        foreach (var preview in _grid.Previews) preview.RefreshData();
    }

    private void HideFocus()
    {
        _focusRing.Hide();
        _scene.Commit();
    }

    public void Dispose()
    {
        _zoom.Dispose();
        _dropSettle.Dispose();
        // Every preview is detached before any is disposed, so none is torn down while another
        // still refers to it.
        foreach (var preview in _grid.Previews) preview.Detach();
        foreach (var preview in _grid.Previews) preview.Dispose();
        _highlight.Dispose();
        _focusRing.Dispose();
        _searchHud.Dispose();
        _scene.Dispose();
    }
}
