/*
 * Builds and drives an overlay scene showing one preview per desktop on each monitor, and turns
 * focus, search, drag and drop requests into changes to that scene. The constructor makes a
 * MonitorGrid for each monitor from previews of every desktop, adds highlight, focus ring and
 * search overlays, and creates drag, keyboard and search helpers that receive this object. Most
 * public methods change visuals and then call Commit on the scene so the change is applied. Reveal
 * and close wrap the grids in a zoom focused on each monitor's current or target preview, animate
 * it, and unwrap it when the animation ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using Quaviren.Overlay.Modalities.Mouse;
using Quaviren.Settings;
using Quaviren.Windowing;
using Vortice.DirectComposition;

namespace Quaviren.Overlay.Individual;

internal sealed partial class Surface : IOverlaySurface, IDisposable
{
    private static readonly ILevelLogger InfoLog = CompzeLogger.For<Surface>().Info();

    private readonly DesktopMonitorMirrorCache _cache;
    private readonly SurfaceScene _scene;
    private readonly GridZoom _zoom;
    private readonly VirtualScreen _screen;
    private readonly GridShape _shape;
    private readonly RegionStyle _style;
    private readonly DragHighlight _highlight;
    private readonly FocusRing _focusRing;
    private readonly SearchHud _searchHud;
    private readonly List<MonitorGrid> _grids = [];
    private readonly List<DesktopMonitorPreview> _previews = [];
    private readonly DropSettle _dropSettle;
    private readonly DragGesture _drag;
    private readonly KeyboardNavigation _keyboard;
    private readonly DesktopSearch _search;
    private readonly Action _onDismiss;
    private OverlayRect _area;

    public Surface(DesktopMonitorMirrorCache cache, IWindow host, RegionStyle style, VirtualScreen screen,
        DesktopGrid desktops, Action<Desktop> onActivate,
        Func<DesktopDrop, PendingDrop?> onDrop, Action onDismiss, bool wrap)
    {
        _cache = cache;
        var factory = cache.ContentFactory;
        _scene = new SurfaceScene(host);
        _zoom = new GridZoom(_scene);
        _screen = screen;
        _shape = desktops.Shape;
        _style = style;
        _onDismiss = onDismiss;
        _dropSettle = new DropSettle(_scene, factory, _screen);

        using (InfoLog.ExecutionTime(
                   $"build {screen.Monitors.Count} monitor grid(s) x {desktops.Desktops.Count} desktop previews"))
        {
            foreach (var monitor in screen.Monitors)
            {
                _grids.Add(new MonitorGrid(monitor,
                    desktops.Desktops.Select(desktop => AddPreview(desktop, monitor)).ToList()));
            }
        }

        _highlight = new DragHighlight(factory);

        _scene.AddOverlay(_highlight);
        _focusRing = new FocusRing(factory, _style.CornerRadius);

        _scene.AddOverlay(_focusRing);
        _searchHud = new SearchHud(factory);
        _scene.AddOverlay(_searchHud);
        _drag = new DragGesture(this, _screen, onActivate, onDrop);
        _keyboard = new KeyboardNavigation(this, _shape, wrap, onActivate);
        _search = new DesktopSearch(this, _keyboard);
    }

    public bool IsStaleFor(VirtualScreen screen, DesktopGrid desktops)
    {
        // Only the count is compared: 2 monitors and 4 desktops expect 8 previews, so a change
        // that keeps this product equal reads as not stale.
        return _previews.Count != screen.Monitors.Count * desktops.Desktops.Count;
    }

    public IReadOnlyList<DesktopMonitorPreview> Previews => _previews;

    public DesktopMonitorPreview? PreviewAt(OverlayPoint p)
    {
        // Returns the first preview in list order whose bounds contain the point, or null when the
        // point lies outside every preview.
        return _previews.FirstOrDefault(t => t.Bounds.Contains(p));
    }

    public void PrepareReveal()
    {
        // The zoom is wrapped around each grid's current desktop and committed here, so the start
        // of the reveal is in place before PlayReveal animates it.
        _zoom.Wrap(ZoomGroups(CurrentPreviewOf), true);

        _scene.Commit();
    }

    public void PlayReveal(Action onSettled)
    {
        _zoom.Animate(false, AppSettings.Current.OverlayOpenZoom, () =>
        {
            // Unwrapping comes before onSettled, so the previews are back out of the zoom when the
            // caller learns the reveal has ended.
            _zoom.Unwrap();

            onSettled();
        });
    }

    public void PlayClose(DesktopId? target, Action onConcealReady)
    {
        // Each zoom group holds only preview visuals, so the ring and search overlay are hidden
        // here rather than left in place while the grids zoom.
        _focusRing.Hide();
        _searchHud.Hide();
        _zoom.Wrap(ZoomGroups(grid => FocusPreviewOf(grid, target)), false);
        _zoom.Animate(true, AppSettings.Current.OverlayCloseZoom, () =>
        {
            // Unlike the reveal, the caller is told before Unwrap, while the zoomed close is still
            // the last frame shown.
            onConcealReady();
            _zoom.Unwrap();
        });
    }

    public void AbortZoom()
    {
        _zoom.Abort();
    }

    private IReadOnlyList<ZoomGroup> ZoomGroups(Func<MonitorGrid, DesktopMonitorPreview> focusOf)
    {
        // One projection, built from the current area, is shared by all grids when computing their
        // fill areas.
        var projection = new SurfaceProjection(_screen, _area);
        return _grids.Select(grid =>
        {
            var focus = focusOf(grid);
            var fill = grid.FillArea(projection);
            // Each group carries all of the grid's preview visuals, the focus visual, the grid's
            // fill area, and a fit that scales the focus preview's content bounds to fill that
            // area.
            return new ZoomGroup(grid.Previews.Select(preview => preview.Visual).ToList(), focus.Visual, fill,
                ZoomFit.FillingWith(focus.ContentBounds, fill));
        }).ToList();
    }

    private static DesktopMonitorPreview CurrentPreviewOf(MonitorGrid grid)
    {
        // First throws if no preview in the grid shows the current desktop, so each grid must hold
        // the current one.
        return grid.Previews.First(preview => preview.Desktop.IsCurrent);
    }

    private static DesktopMonitorPreview FocusPreviewOf(MonitorGrid grid, DesktopId? target)
    {
        // A null target falls back to the current desktop; a target id with no preview in the grid
        // makes First throw.
        return target is not { } id ? CurrentPreviewOf(grid) : grid.Previews.First(preview => preview.Desktop.Id == id);
    }

    public void Commit()
    {
        _scene.Commit();
    }

    public void WaitUntilCommittedFrameIsOnScreen()
    {
        App.CompositionDevice.WaitUntilCommittedFrameIsOnScreen();
    }

    public void OnRevealed(bool animateFocusRing)
    {
        // Any search in progress is dropped once the overlay is revealed, and focus goes to the
        // current desktop, faded in or shown at once.
        _search.Abandon();
        if (animateFocusRing)
        {
            _keyboard.FadeInCurrent();
        }
        else
        {
            _keyboard.FocusCurrent();
        }
    }

    public void MoveFocus(Direction direction)
    {
        // Moving focus with the keyboard ends any search first, so search and arrow navigation
        // never stay active together.
        _search.Abandon();
        _keyboard.MoveFocus(direction);
    }

    public void ActivateFocused()
    {
        _keyboard.ActivateFocused();
    }

    public bool IsSearching => _search.IsActive;

    public bool TypeIntoSearch(string text)
    {
        return _search.Type(text);
    }

    public void BackspaceSearch()
    {
        _search.Backspace();
    }

    public void DismissOrClearSearch()
    {
        // With a search active, a call only cancels it; a later call with no search active
        // dismisses the overlay.
        if (_search.IsActive)
        {
            _search.Cancel();
        }
        else
        {
            _onDismiss();
        }
    }

    public bool BeginPress(OverlayPoint p)
    {
        return _drag.Press(p);
    }

    public void DragTo(OverlayPoint p)
    {
        _drag.Move(p);
    }

    public bool EndPress(OverlayPoint p)
    {
        return _drag.Release(p);
    }

    public void CancelDrag()
    {
        _drag.Cancel();
    }

    public void ShowFocus(DesktopMonitorPreview preview)
    {
        _focusRing.Show(preview.Bounds);
        _focusRing.MakeSteady();
        _scene.Commit();
    }

    public void FadeInFocus(DesktopMonitorPreview preview)
    {
        _focusRing.Show(preview.Bounds);
        // The 0 to 1 curve lasts FocusRingFadeIn; the using declaration disposes it at the end of
        // the method, after FadeIn and Commit.
        using var bloom = CompositionAnimation.Curve(0, 1, AppSettings.Current.FocusRingFadeIn);

        _focusRing.FadeIn(bloom);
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

    public void DragMove(DesktopMonitorPreview dragged, OverlayPoint delta, DesktopMonitorPreview? target)
    {
        // Dragged windows move by the delta; the highlight follows the target preview's bounds, or
        // is hidden when no target is under the pointer.
        dragged.DragWindowsBy(delta);
        if (target == null)
        {
            _highlight.Hide();
        }
        else
        {
            _highlight.Show(target.Bounds);
        }

        _scene.Commit();
    }

    public void EndDrag(DesktopMonitorPreview dragged)
    {
        // A preview already riding from a drop settle has its ride cancelled; otherwise its
        // windows are reset.
        if (dragged.IsRiding)
        {
            dragged.CancelRide();
        }
        else
        {
            dragged.ResetWindows();
        }

        _highlight.Hide();
        _scene.Commit();
    }

    public void SettleDrop(DesktopMonitorPreview source, DesktopMonitorPreview target, DropOutcome outcome,
        OverlayPoint releaseDelta, Action commit)
    {
        // Any earlier settle is flushed before new previews are added to it.
        _dropSettle.Flush();

        // The offset between the two previews: with source left 100 and target left 500 it is
        // (400, 0); a release delta of (420, 10) then starts the target's arrivals at (20, 10).
        var acrossGap = new OverlayPoint(
            target.Bounds.Left - source.Bounds.Left,
            target.Bounds.Top - source.Bounds.Top);
        _scene.Raise(target.Visual);
        // Each side receives its arrivals and gives away the windows arriving at the other side,
        // so a window is not counted as remaining in both previews.
        GlidePreview(target, outcome.Target, outcome.Source.Windows, source,
            new OverlayPoint(releaseDelta.X - acrossGap.X, releaseDelta.Y - acrossGap.Y));
        GlidePreview(source, outcome.Source, outcome.Target.Windows, target, acrossGap);
        _highlight.Hide();
        _scene.Commit();

        // The commit waits for the glides to finish, or for zero time when settle animation is
        // off; with nothing gliding it runs at once.
        if (_dropSettle.HasGliding)
        {
            _dropSettle.Arm(commit,
                AppSettings.Current.WindowDropSettleAnimates ? AppSettings.Current.WindowDropSettle.Duration : TimeSpan.Zero);
        }
        else
        {
            commit();
        }
    }

    public void SettleBack(DesktopMonitorPreview dragged, OverlayPoint releaseDelta)
    {
        if (!AppSettings.Current.WindowDropSettleAnimates)
        {
            EndDrag(dragged);
            return;
        }

        // Windows animate from their release position, turned into a source offset, back to zero
        // offset; the settle is armed with no commit because no window changes desktop.
        dragged.AnimateWindowsToRest(
            dragged.ToSourceOffset(releaseDelta),
            new VisualOffset(),
            AppSettings.Current.WindowDropSettle);
        _dropSettle.Add(dragged);
        _dropSettle.Arm(null, AppSettings.Current.WindowDropSettle.Duration);
        _highlight.Hide();
        _scene.Commit();
    }

    private void GlidePreview(DesktopMonitorPreview preview, DropArrivals receives,
        IReadOnlyList<ManagedWindow> gives, DesktopMonitorPreview comingFrom, OverlayPoint releaseDelta)
    {
        // Remaining windows are the desktop's windows that are neither leaving nor arriving.
        var remain = preview.Desktop.Windows().Where(window =>
            !gives.Contains(window) && !receives.Windows.Contains(window)).ToList();

        // With no arrivals the preview only lets go of its given windows and is not added to the
        // settle, so a drop with no arrivals on either side commits immediately.
        if (receives.Count == 0)
        {
            preview.ReleaseGivenWindows(remain);
            return;
        }

        var settlesMove = AppSettings.Current.WindowDropSettleAnimates;
        var rest = SettleRest(receives.SettleTranslation, preview, comingFrom);
        // With settle animation off, the ride starts at its rest offset, so arriving windows
        // appear in their final place.
        var ride = settlesMove ? preview.ToSourceOffset(releaseDelta) : rest;

        preview.BeginRide(receives.Windows, remain, comingFrom.Source, ride);
        if (settlesMove)
        {
            preview.AnimateWindowsToRest(ride, rest, AppSettings.Current.WindowDropSettle);
        }

        _dropSettle.Add(preview);
    }

    private static VisualOffset SettleRest(ScreenOffset moveDisplacement, DesktopMonitorPreview into,
        DesktopMonitorPreview from)
    {
        // Drift is the move displacement minus the offset between the previews' source top-left
        // corners: a displacement of (1930, 0) with corners (1920, 0) and (0, 0) gives (10, 0).
        var drift = moveDisplacement.Minus(into.Source.TopLeft - from.Source.TopLeft);

        return new VisualOffset((float)drift.DeltaX, (float)drift.DeltaY);
    }

    public void Attach()
    {
        foreach (var t in _previews)
        {
            t.Attach();
        }
    }

    public void Deactivate()
    {
        // Pending settles are flushed and focus and search hidden, each with its own commit,
        // before every preview is detached.
        _dropSettle.Flush();
        HideFocus();
        HideSearch();

        foreach (var t in _previews)
        {
            t.Detach();
        }
    }

    public void RefreshAllPreviews()
    {
        foreach (var preview in _previews)
        {
            preview.Refresh();
        }
    }

    public void RefreshMembership()
    {
        foreach (var preview in _previews)
        {
            preview.RefreshData();
        }
    }

    private void HideFocus()
    {
        _focusRing.Hide();
        _scene.Commit();
    }

    public void Dispose()
    {
        // All previews are detached in one pass before any is disposed; the overlays and the scene
        // itself go last.
        _zoom.Dispose();
        _dropSettle.Dispose();
        foreach (var t in _previews)
        {
            t.Detach();
        }

        foreach (var t in _previews)
        {
            t.Dispose();
        }

        _highlight.Dispose();
        _focusRing.Dispose();
        _searchHud.Dispose();
        _scene.Dispose();
    }
}
