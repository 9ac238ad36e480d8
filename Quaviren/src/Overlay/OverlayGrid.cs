/*
 * Abstract base for an overlay that shows desktop previews in a grid and gathers the parts that
 * act on them: the scene, focus ring, search HUD, drag affordances, mouse gestures, keyboard
 * navigation, search and the open/close zoom. The constructor puts every preview visual into the
 * scene, with the chrome stacked above them. Layout records the overlay area that Projection is
 * built from, so any projection read before the first Layout uses a default area. Attach and
 * Detach bracket each showing by subscribing to desktop membership changes and releasing previews,
 * and Dispose tears all parts down.
 */
using Quaviren.Composition;
using Quaviren.Core.Input;
using Quaviren.Core.Threading;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Events;
using Quaviren.Events.Windows;
using Quaviren.Geometry;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Input;
using Quaviren.Overlay.Composition;
using Quaviren.Overlay.Composition.Chrome;
using Quaviren.Overlay.Composition.Zoom;
using Quaviren.Overlay.Interaction;
using Quaviren.Overlay.Interaction.KeyboardBased;
using Quaviren.Overlay.Interaction.MouseBased;
using Quaviren.Overlay.Interaction.MouseBased.DragActions;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.Composition;
using Quaviren.Settings;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;
using FocusRing = Quaviren.Overlay.Composition.Chrome.FocusRing;

namespace Quaviren.Overlay;

/// <summary>
/// Subclasses supply the preview count the grid should have, where keyboard focus starts and the
/// drag unit used with no modifiers held.
/// </summary>
internal abstract class OverlayGrid : IKeyboardNavigableGrid
{
    private readonly CompositionContentFactory _contentFactory;
    private readonly CompositionDevice _compositionDevice;
    protected readonly DesktopGrid DesktopGrid;
    private readonly WallpaperLayer _wallpaperLayer;
    private readonly GridScene _scene;
    private readonly OpenCloseZoom _openCloseZoom;
    private readonly GridShape _shape;
    private readonly PreviewStyle _style;
    private readonly IReadOnlyList<PreviewGrid> _previewGrids;
    private readonly FocusRing _focusRing;
    private IDisposable? _memberWindowChangesEventSubscription;
    private readonly EventBus _eventBus;
    private readonly OverlayController _controller;
    /// <summary>
    /// Written only by Layout; Projection is built from it on every read.
    /// </summary>
    private OverlayRect _area;
    private readonly KeyboardNavigation _keyboardNavigation;
    private readonly SearchHud _searchHud;
    private readonly DesktopSearch _search;
    private readonly MasterMouseGestureOrchestrator _masterMouseGestureOrchestrator;

    protected OverlayGrid(
        OverlayController controller,
        DesktopGrid desktops,
        IOverlayConfiguration overlayConfiguration,
        VirtualScreen virtualScreen,
        OverlayHostWindow overlayHostWindow,
        IOverlayWindow overlayWindow,
        ShellSnap shellSnap,
        CompositionContentFactory contentFactory,
        CompositionDevice compositionDevice,
        WallpaperLayer wallpaperLayer,
        PhysicallyHeldModifiers physicallyHeldModifiers,
        EventBus eventBus,
        IUiThread uiThread,
        IReadOnlyList<PreviewGrid> previewGrids)
    {
        _controller = controller;
        _eventBus = eventBus;
        _wallpaperLayer = wallpaperLayer;
        _contentFactory = contentFactory;
        _compositionDevice = compositionDevice;
        _scene = new GridScene(overlayHostWindow, compositionDevice);
        _openCloseZoom = new OpenCloseZoom(_scene, previewGrids, overlayConfiguration, compositionDevice, uiThread);
        VirtualScreen = virtualScreen;
        DesktopGrid = desktops;
        _shape = desktops.Shape;
        _style = overlayConfiguration.PreviewStyle;
        _previewGrids = previewGrids;
        // Flattens all preview grids in order, so Previews holds the first grid's previews first,
        // then the second grid's, and so on.
        Previews = [..previewGrids.SelectMany(it => it.Previews)];
        foreach (DesktopMonitorListPreview preview in Previews)
        {
            _scene.Add(preview.Visual);
        }
        _focusRing = new FocusRing(contentFactory, _style.CornerRadius, compositionDevice);
        // Added after the previews, so the focus ring and then the search HUD sit above every
        // preview visual.
        _scene.AddAbovePreviews(_focusRing);
        _searchHud = new SearchHud(contentFactory, compositionDevice);
        _scene.AddAbovePreviews(_searchHud);
        // Shares the scene and focus ring with the grid, so drag feedback draws into the same
        // composition tree.
        DragAffordances = new DragAffordances(_scene, _focusRing, VirtualScreen, overlayConfiguration, compositionDevice, uiThread);
        _masterMouseGestureOrchestrator = new MasterMouseGestureOrchestrator(
            this,
            overlayHostWindow,
            controller,
            overlayWindow,
            overlayConfiguration,
            shellSnap,
            physicallyHeldModifiers,
            uiThread);
        _keyboardNavigation = new KeyboardNavigation(this, _shape, overlayConfiguration.WrapAround, controller);
        // Search drives keyboard navigation, so it is built after it.
        _search = new DesktopSearch(this, _keyboardNavigation);
    }
    public IReadOnlyList<DesktopMonitorListPreview> Previews { get; }
    internal VirtualScreen VirtualScreen { get; }

    /// <summary>
    /// A new projection per read, pairing the virtual screen with the current _area.
    /// </summary>
    protected OverlayProjection Projection => new(VirtualScreen, _area);

    /// <summary>
    /// Lays the previews out over <paramref name="area"/>, the overlay's client area in device
    /// pixels: each preview grid divides its projected region into the desktop grid's cells, with the
    /// style's margin around them. The wallpapers are then decoded for the sizes the previews landed
    /// at.
    /// </summary>
    public void Layout(OverlayRect area)
    {
        // Stored before Projection is read on the next line, so the layout and the prewarm below
        // both use the new area.
        _area = area;
        var projection = Projection;
        foreach (var previewGrid in _previewGrids)
        {
            previewGrid.Layout(projection, _shape, _style.Margin);
        }
        // Runs after every grid is laid out, because the wallpaper plans are taken from each
        // preview's current placement; one commit then applies layout and prewarm together.
        PrewarmWallpapersForCurrentPlacement();
        _compositionDevice.Commit();
    }
    private void PrewarmWallpapersForCurrentPlacement() =>
        _contentFactory.PrewarmWallpaperSurfaces(
            [..Previews.SelectMany(preview => preview.Visual.WallpaperPlansAtCurrentPlacement())]);

    /// <summary>
    /// Compares the count built at construction with what the subclass expects now; e.g. a grid
    /// built with 6 previews is stale once 8 are expected.
    /// </summary>
    public bool IsStale() =>
        Previews.Count != ExpectedPreviewCount();

    public void OnRevealed()
    {
        _search.Abandon();
        _keyboardNavigation.ClearFocus();
    }

    public void Attach()
    {
        // The live wallpaper is read once and the same value is passed to every preview.
        var liveWallpaper = _wallpaperLayer.Read().ForeignWallpaperOnDisplay;
        foreach (DesktopMonitorListPreview preview in Previews)
        {
            preview.Attach(liveWallpaper);
        }
        // From here until Detach or Dispose, each desktop membership change of a window updates
        // the windows shown in the previews.
        _memberWindowChangesEventSubscription = _eventBus.Subscribe().For<IWindowEvent.DesktopMembershipChanged>(_ => UpdateDisplayedWindows());
    }

    public void Detach()
    {
        // Nulled after disposal so a later Detach or Dispose doesn't dispose the subscription a
        // second time.
        _memberWindowChangesEventSubscription?.Dispose();
        _memberWindowChangesEventSubscription = null;
        // Drag feedback and gestures are settled and the chrome is hidden before the previews
        // detach.
        DragAffordances.Flush();
        _masterMouseGestureOrchestrator.CancelIncompleteGestures();
        HideFocus();
        HideSearch();
        foreach (DesktopMonitorListPreview preview in Previews)
        {
            preview.Detach();
        }
    }

    public void RefreshAllPreviews()
    {
        // Like Attach, this reads the live wallpaper once and hands it to every preview.
        var liveWallpaper = _wallpaperLayer.Read().ForeignWallpaperOnDisplay;
        foreach (DesktopMonitorListPreview preview in Previews)
        {
            preview.Refresh(liveWallpaper);
        }
    }

    public void RefreshAllButWindowMirrors()
    {
        var liveWallpaper = _wallpaperLayer.Read().ForeignWallpaperOnDisplay;
        foreach (DesktopMonitorListPreview preview in Previews)
        {
            preview.RefreshAllButWindowMirror(liveWallpaper);
        }
    }

    protected abstract int ExpectedPreviewCount();

    private void UpdateDisplayedWindows()
    {
        // While a drop is still unlanded, membership changes leave the previews' displayed windows
        // as they are.
        if (DragAffordances.HasUnlandedDrop)
        {
            return;
        }
        foreach (DesktopMonitorListPreview preview in Previews)
        {
            preview.UpdateDisplayedWindows();
        }
    }

    public void HideFocus()
    {
        _focusRing.Hide();
        _compositionDevice.Commit();
    }

    /// <summary>
    /// The zoom and drag affordances go first, then every preview is detached before any is
    /// disposed, and the scene is disposed last after all the visuals placed in it.
    /// </summary>
    public void Dispose()
    {
        _memberWindowChangesEventSubscription?.Dispose();
        _openCloseZoom.Dispose();
        DragAffordances.Dispose();
        foreach (DesktopMonitorListPreview preview in Previews)
        {
            preview.Detach();
        }
        foreach (DesktopMonitorListPreview preview in Previews)
        {
            preview.Dispose();
        }
        _masterMouseGestureOrchestrator.Dispose();
        _focusRing.Dispose();
        _searchHud.Dispose();
        _scene.Dispose();
    }

    /// <summary>
    /// Returns the first preview whose bounds contain the point, or null when none does, e.g. for a
    /// point in the margin between previews.
    /// </summary>
    public DesktopMonitorListPreview? PreviewAt(OverlayPoint at) => Previews.FirstOrDefault(it => it.Bounds.Contains(at));

    public void MoveFocus(Direction direction)
    {
        // Moving focus by keyboard abandons any search in progress first.
        _search.Abandon();
        _keyboardNavigation.MoveFocus(direction);
    }

    public void SwitchToFocused() => _keyboardNavigation.SwitchToFocused();

    public bool IsSearching => _search.IsActive;

    public bool TypeIntoSearch(string text) => _search.Type(text);

    public void BackspaceSearch() => _search.Backspace();

    /// <summary>
    /// The first press cancels an active search; a press with no search active dismisses the
    /// overlay through the controller.
    /// </summary>
    public void DismissOrClearSearch()
    {
        if (_search.IsActive)
        {
            _search.Cancel();
        }
        else
        {
            _controller.Dismiss();
        }
    }

    public void ShowFocus(DesktopMonitorListPreview preview)
    {
        // Each chrome change is committed at once so it shows without waiting for another commit.
        _focusRing.Show(preview.Bounds);
        _compositionDevice.Commit();
    }

    public void ShowSearch(string query)
    {
        _searchHud.Show(query, PointerMonitorArea());
        _compositionDevice.Commit();
    }

    public void HideSearch()
    {
        _searchHud.Hide();
        _compositionDevice.Commit();
    }

    private OverlayRect PointerMonitorArea()
    {
        // The HUD is placed over the monitor under the mouse cursor, its bounds projected from
        // screen space into overlay space.
        return Projection.Project(VirtualScreen.MonitorAt(MouseCursor.Position).Bounds);
    }

    /// <summary>
    /// Keyboard navigation indexes only the first preview grid's previews.
    /// </summary>
    IReadOnlyList<DesktopMonitorListPreview> IKeyboardNavigableGrid.PreviewsByGridIndex => _previewGrids[0].Previews;

    int IKeyboardNavigableGrid.FocusRingStartIndex => FocusRingStartIndex;

    protected abstract int FocusRingStartIndex { get; }

    internal DragAffordances DragAffordances { get; }

    internal abstract DragUnit NoModifiersDragUnit { get; }

    public bool OnMouseMessage(WindowMouseMessage windowMouseMessage) => _masterMouseGestureOrchestrator.OnMouseMessage(windowMouseMessage);

    public bool OnMouseWheelTurn(OverlayPoint at, bool forward) => _masterMouseGestureOrchestrator.OnMouseWheelTurn(at, forward);

    /// <summary>
    /// Hides without committing; the close that follows starts the zoom.
    /// </summary>
    private void HideChromeBeforeCollapse()
    {
        _focusRing.Hide();
        _searchHud.Hide();
    }

    public void PrepareReveal()
    {
        // The parked full-zoom state is committed here, ahead of PlayReveal animating away from
        // it.
        _openCloseZoom.ParkAtFullZoom(Projection);
        _compositionDevice.Commit();
    }

    public void PlayReveal(Action onSettled) => _openCloseZoom.PlayReveal(onSettled);

    public void PlayClose(DesktopId? target, Action onConcealReady)
    {
        HideChromeBeforeCollapse();
        _openCloseZoom.PlayClose(Projection, target, onConcealReady);
    }

    public void ReverseIntoClose(Action onConcealReady)
    {
        HideChromeBeforeCollapse();
        _openCloseZoom.ReverseIntoClose(onConcealReady);
    }

    public void RedirectIntoClose(DesktopId target, Action onConcealReady)
    {
        HideChromeBeforeCollapse();
        _openCloseZoom.RedirectIntoClose(Projection, target, onConcealReady);
    }

    public void AbortZoom() => _openCloseZoom.Abort();
}
