/*
 * Builds the per-monitor overlay grid: one preview grid per monitor, each with one preview per
 * desktop that mirrors only that monitor. Every shared dependency passes straight through to the
 * overlay-grid base along with the built preview grids. The overrides tell the base how many
 * previews to expect, which drag unit a drag without modifiers uses, and where the focus ring
 * starts.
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
using Quaviren.Overlay.Interaction.MouseBased.DragActions.PerMonitor;
using Quaviren.Settings;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;
using Quaviren.WindowManagement.Snapping;

namespace Quaviren.Overlay.PerMonitor;

internal sealed class PerMonitorGrid : OverlayGrid
{
    private static readonly ILevelLogger InfoLog = CompzeLogger.For<PerMonitorGrid>().Info();

    public PerMonitorGrid(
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
        BuildOnePreviewGridPerMonitor(
            cache,
            overlayConfiguration.PreviewStyle,
            desktops,
            virtualScreen,
            contentFactory,
            compositionDevice,
            windowRegistry))
    {
    }

    // One grid per monitor, each a cell per desktop render from that monitor only.
    private static IReadOnlyList<PreviewGrid> BuildOnePreviewGridPerMonitor(
        DesktopMonitorMirrorCache cache,
        PreviewStyle style,
        DesktopGrid desktops,
        VirtualScreen screen,
        CompositionContentFactory contentFactory,
        CompositionDevice compositionDevice,
        WindowRegistry windowRegistry)
    {
        // The timing scope ends when the method returns, so it covers building every preview.
        using var _ = InfoLog.ExecutionTime(
            $"build {screen.Monitors.Count} monitor grid(s) x {desktops.Desktops.Count} desktop previews");

        // Both ToList calls make construction eager, so previews are built once and inside the
        // timed scope rather than each time the sequence is enumerated.
        return screen.Monitors.Select(
                         monitor =>
                         {
                             // Desktop order here becomes cell order within the monitor's grid.
                             var listPreviews = desktops.Desktops.Select(
                                 desktop => (DesktopMonitorListPreview)
                                     new DesktopMonitorPreview(
                                         cache,
                                         desktop,
                                         monitor,
                                         style.CornerRadius,
                                         contentFactory,
                                         compositionDevice,
                                         windowRegistry)).ToList();

                             // Layout region and fill region are both the monitor's bounds, so
                             // previews are arranged over, and fill, only that monitor.
                             return new PreviewGrid(listPreviews, monitor.Bounds, monitor.Bounds);
                         })
                     .ToList();
    }

    /// <summary>
    /// Matches what the builder creates: 2 monitors and 4 desktops give 8 previews.
    /// </summary>
    protected override int ExpectedPreviewCount()
        => VirtualScreen.Monitors.Count * DesktopGrid.Desktops.Count;

    /// <summary>
    /// Each access returns a new drag unit.
    /// </summary>
    internal override Interaction.MouseBased.DragActions.DragUnit NoModifiersDragUnit => new DesktopMonitorDragUnit();

    /// <summary>
    /// The focus ring starts at index 0.
    /// </summary>
    protected override int FocusRingStartIndex => 0;
}
