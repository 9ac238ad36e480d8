/*
 * Builds the stitched overlay grid: a single preview grid spanning the whole virtual screen, with
 * one preview per desktop that mirrors the full screen bounds across all of that desktop's
 * monitors. Previews are arranged within the screen's covered core but fill its full bounds. The
 * overrides tell the overlay-grid base to expect one preview per desktop and to use a
 * whole-desktop drag unit for drags without modifiers. The focus ring starts at the desktop whose
 * preview is top-left over the primary monitor.
 */
using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Events;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Input;
using Quaviren.Overlay.Composition;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.Stitched;
using Quaviren.Settings;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;
using Quaviren.WindowManagement.Snapping;

namespace Quaviren.Overlay.Stitched;

internal sealed class StitchedGrid : OverlayGrid
{
    private static readonly ILevelLogger InfoLog = CompzeLogger.For<StitchedGrid>().Info();

    public StitchedGrid(
        OverlayController controller,
        DesktopMonitorMirrorCache cache,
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
        WindowRegistry windowRegistry,
        IUiThread uiThread) : base(
        controller,
        desktops,
        overlayConfiguration,
        virtualScreen,
        overlayHostWindow,
        overlayWindow,
        shellSnap,
        contentFactory,
        compositionDevice,
        wallpaperLayer,
        physicallyHeldModifiers,
        eventBus,
        uiThread,
        BuildWholeScreenPreviewGrid(
            cache,
            overlayConfiguration.PreviewStyle,
            desktops,
            virtualScreen,
            contentFactory,
            compositionDevice,
            windowRegistry))
    {
    }

    // One grid over the whole virtual screen, with a whole-screen preview per desktop.
    private static IReadOnlyList<PreviewGrid> BuildWholeScreenPreviewGrid(
        DesktopMonitorMirrorCache  cache,
        PreviewStyle style,
        DesktopGrid desktops,
        VirtualScreen screen,
        CompositionContentFactory contentFactory,
        CompositionDevice compositionDevice,
        WindowRegistry windowRegistry)
    {
        // The timed scope covers all preview construction, because ToList below forces it before
        // the method returns.
        using var _ = InfoLog.ExecutionTime($"build {desktops.Desktops.Count} desktop previews");

        var listPreviews = desktops.Desktops.Select(
            desktop => (DesktopMonitorListPreview)new WholeDesktopPreview(
                cache,
                desktop,
                screen.Bounds,
                style.CornerRadius,
                contentFactory,
                compositionDevice,
                windowRegistry)).ToList();

        // Layout uses the covered core while the fill area uses the full bounds, so the two
        // regions can differ.
        return [new PreviewGrid(listPreviews, screen.CoveredCore, screen.Bounds)];
    }

    /// <summary>
    /// One preview per desktop: 4 desktops give 4 previews, whatever the monitor count.
    /// </summary>
    protected override int ExpectedPreviewCount() => DesktopGrid.Desktops.Count;

    /// <summary>
    /// Each access returns a new drag unit.
    /// </summary>
    internal override Interaction.MouseBased.DragActions.DragUnit NoModifiersDragUnit => new WholeDesktopDragUnit();

    /// <summary>
    /// Returns the chosen preview's desktop index, not that preview's position in the list.
    /// </summary>
    protected override int FocusRingStartIndex => PrimaryMonitorTopLeftPreview().Desktop.ZeroBasedIndex;

    /// <summary>
    /// Descending on a bool puts true first, so previews whose center lies in the primary monitor's
    /// projected bounds come first, then the smallest top, then the smallest left. Two centered
    /// previews at top 10, left 200 and at top 10, left 50 yield the second one. If no center falls
    /// inside, the topmost-leftmost preview overall is picked; with no previews, First throws.
    /// </summary>
    private DesktopMonitorListPreview PrimaryMonitorTopLeftPreview()
    {
        var primaryInOverlay = Projection.Project(VirtualScreen.PrimaryMonitor.Bounds);
        return Previews
               .OrderByDescending(it => primaryInOverlay.Contains(it.Bounds.Center))
               .ThenBy(it => it.Bounds.Top)
               .ThenBy(it => it.Bounds.Left)
               .First();
    }
}
