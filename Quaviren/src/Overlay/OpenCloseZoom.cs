/*
 * Drives the overlay's open and close zoom over every preview grid through one GridZoom, whose
 * wrap of the previews into zoom groups is state shared across calls. Opening takes two calls in
 * order: ParkAtFullZoom wraps the grids at full zoom on each current desktop's preview, and
 * PlayReveal then animates out to the overview and unwraps once settled. Closing wraps at overview
 * scale on the target desktop's preview and animates into full zoom. Reversing a reveal that is
 * still running reuses the existing wrap, while redirecting re-aims a running animation at new
 * groups.
 */
using Quaviren.Core.Threading;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Overlay.Composition;
using Quaviren.Overlay.Composition.Zoom;
using Quaviren.Settings;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay;

internal sealed class OpenCloseZoom(
    GridScene scene,
    IReadOnlyList<PreviewGrid> previewGrids,
    IOverlayConfiguration overlayConfiguration,
    CompositionDevice compositionDevice,
    IUiThread uiThread
) : IDisposable
{
    private readonly GridZoom _zoom = new(scene, compositionDevice, uiThread);

    public void ParkAtFullZoom(OverlayProjection projection) =>
        _zoom.Wrap(
            ZoomGroups(projection, CurrentPreviewOf),
            atFullZoom: true);

    /// <summary>
    /// Unwrap runs only when the animation settles, so until then the wrap made by ParkAtFullZoom
    /// stays in place for ReverseIntoClose to reuse.
    /// </summary>
    public void PlayReveal(Action onSettled) =>
        _zoom.Animate(
            toFullZoom: false,
            overlayConfiguration.OverlayOpenZoom,
            () => { _zoom.Unwrap(); onSettled(); });

    public void PlayClose(OverlayProjection projection, DesktopId? target, Action onConcealReady)
    {
        // The wrap starts at overview scale and focuses each grid on the target's preview, or on
        // the current desktop's preview when target is null.
        _zoom.Wrap(
            ZoomGroups(projection, previewGrid => FocusPreviewOf(previewGrid, target)),
            atFullZoom: false);

        AnimateIntoConceal(onConcealReady);
    }

    /// <summary>
    /// No new wrap is made here: this animates the groups already wrapped by ParkAtFullZoom back
    /// toward full zoom, so it is only meaningful while a reveal is still wrapped.
    /// </summary>
    public void ReverseIntoClose(Action onConcealReady) => AnimateIntoConceal(onConcealReady);

    /// <summary>
    /// Unlike PlayClose, this hands the new groups to RedirectTo, so the running zoom turns toward
    /// the target desktop's preview instead of starting over from a fresh wrap.
    /// </summary>
    public void RedirectIntoClose(OverlayProjection projection, DesktopId target, Action onConcealReady) =>
        _zoom.RedirectTo(
            ZoomGroups(projection, previewGrid => FocusPreviewOf(previewGrid, target)),
            overlayConfiguration.OverlayCloseZoom,
            () =>
            {
                // The caller is told the conceal is ready while the previews are still wrapped at
                // full zoom; the unwrap comes after it.
                onConcealReady();
                _zoom.Unwrap();
            });

    public void Abort() => _zoom.Abort();

    private void AnimateIntoConceal(Action onConcealReady) =>
        _zoom.Animate(
            toFullZoom: true,
            overlayConfiguration.OverlayCloseZoom,
            () =>
            {
                // Same order as RedirectIntoClose: onConcealReady runs first, and Unwrap follows
                // it.
                onConcealReady();
                _zoom.Unwrap();
            });

    /// <summary>
    /// Builds one ZoomGroup per preview grid, in the grids' order: every preview visual of that
    /// grid, the focus preview's visual, the grid's fill area under the projection, and a fit that
    /// makes the focus preview's content bounds fill that area.
    /// </summary>
    private IReadOnlyList<ZoomGroup> ZoomGroups(
        OverlayProjection projection,
        Func<PreviewGrid, DesktopMonitorListPreview> focusOf) =>
        [..
            from previewGrid in previewGrids
            let focusPreview = focusOf(previewGrid)
            let monitorArea = previewGrid.FillArea(projection)
            select new ZoomGroup(
                [..previewGrid.Previews.Select(preview => preview.Visual)],
                focusPreview.Visual,
                monitorArea,
                ZoomFit.FillingWith(focusPreview.ContentBounds, monitorArea))
        ];

    /// <summary>
    /// First throws InvalidOperationException when no preview in the grid is on the current
    /// desktop.
    /// </summary>
    private static DesktopMonitorListPreview CurrentPreviewOf(PreviewGrid previewGrid) =>
        previewGrid.Previews.First(preview => preview.Desktop.IsCurrent);

    /// <summary>
    /// A non-null target must match a preview in every grid, or First throws.
    /// </summary>
    private static DesktopMonitorListPreview FocusPreviewOf(PreviewGrid previewGrid, DesktopId? target) =>
        target is { } id
            ? previewGrid.Previews.First(preview => preview.Desktop.Id == id)
            : CurrentPreviewOf(previewGrid);

    public void Dispose() => _zoom.Dispose();
}
