using System.Numerics;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Geometry;
using Quaviren.Settings.Animations;
using Vortice;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition.Zoom;

/// <summary>
/// One group's zoom wrapper. The group's cells are reparented under an inner container carrying one
/// matrix transform, itself under an outer visual clipped to the group's fill area and added to the
/// scene. The transform's elements are animated to zoom the group; <see cref="Unwrap"/> puts every cell
/// back under the scene. The outer clip keeps the group drawn in its area however its current offset
/// places it.
/// </summary>
internal sealed class WrappedZoomGroup : IDisposable
{
    private readonly GridScene _scene;
    private readonly IReadOnlyList<DesktopMonitorListPreviewVisual> _previews;
    private readonly IDCompositionVisual _outer;
    private readonly IDCompositionVisual _inner;
    private readonly IDCompositionMatrixTransform _transform;
    private readonly CompositionDevice _compositionDevice;

    /// <summary>The fit the group rests at at full zoom.</summary>
    public ZoomFit FullZoomFit { get; private set; }

    /// <summary>
    /// The leg <see cref="_transform"/> currently runs along: the live re-aim samples it at the current
    /// progress and re-targets from there.
    /// </summary>
    private ZoomFit _legFrom, _legTo;

    public WrappedZoomGroup(GridScene scene, ZoomGroup spec, CompositionDevice compositionDevice)
    {
        _scene = scene;
        _previews = spec.Previews;
        FullZoomFit = spec.Fit;
        _compositionDevice = compositionDevice;
        _outer = _compositionDevice.CreateVisual();
        // The clip is given as left, top, right and bottom edges, in the outer visual's space.
        _outer.SetClip(new RawRectF(
        (float)spec.FillArea.Left, (float)spec.FillArea.Top, (float)spec.FillArea.Right, (float)spec.FillArea.Bottom));
        _inner = _compositionDevice.CreateVisual();
        _transform = _compositionDevice.CreateMatrixTransform();
        _inner.SetTransform(_transform);
        // The inner visual alone carries the animated transform, so the clip on the outer visual
        // stays fixed while the cells move.
        _outer.AddBottomVisual(_inner);
        scene.AddZoomContainer(_outer);
        foreach (var tile in _previews)
        {
            // Each tile is detached from the scene before it is added here, because a visual can
            // have only one parent.
            scene.DetachPreview(tile);
            _inner.AddBottomVisual(tile.Root);
        }

        // Done last so the focus tile is already a child of the inner visual when it is moved to
        // the top.
        RaiseFocusTopmost(spec.Focus, spec.Fit);
    }
    /// <summary>
    /// Parks the group at its resting place: at its full-zoom fit when <paramref name="atFullZoom"/>, the
    /// identity otherwise, with the given chrome and outline opacities.
    /// </summary>
    public void Park(bool atFullZoom, float chromeOpacity, float outlineOpacity)
    {
        var fit = atFullZoom ? FullZoomFit : ZoomFit.Identity;
        // Both leg ends are set equal, so sampling at any progress before the first leg returns
        // this resting fit.
        _legFrom = fit;
        _legTo = fit;
        // Only scale and translation cells are written; the remaining matrix elements are left as
        // they stand.
        _transform.SetMatrixElement(new MatrixCell(0, 0), (float)fit.Scale.Horizontal);
        _transform.SetMatrixElement(new MatrixCell(1, 1), (float)fit.Scale.Vertical);
        _transform.SetMatrixElement(new MatrixCell(2, 0), (float)fit.OffsetRight);
        _transform.SetMatrixElement(new MatrixCell(2, 1), (float)fit.OffsetDown);
        SetChromeOverPreviewsOpacity(chromeOpacity);
        SetOutlinesOpacity(outlineOpacity);
    }

    /// <summary>
    /// The fit the current leg has carried the transform to after <paramref name="progress"/> along it.
    /// </summary>
    public ZoomFit SampleLiveFit(double progress) => new(
        PerAxisScale.Lerp(_legFrom.Scale, _legTo.Scale, progress),
        _legFrom.OffsetRight + progress * (_legTo.OffsetRight - _legFrom.OffsetRight),
        _legFrom.OffsetDown + progress * (_legTo.OffsetDown - _legFrom.OffsetDown));

    /// <summary>
    /// Re-targets the live transform to <paramref name="to"/> without cutting: four replacement
    /// animations over the leg's duration, each starting at the value the transform carries at
    /// <paramref name="progress"/>.
    /// </summary>
    public void ContinueLegTo(ZoomFit to, double progress, AnimationStyle style)
    {
        // Sampled before the leg fields are overwritten, because the sample must come from the leg
        // that is still running.
        var from = SampleLiveFit(progress);
        _legFrom = from;
        _legTo = to;
        AnimateElement(new MatrixCell(0, 0), from.Scale.Horizontal, to.Scale.Horizontal, style);
        AnimateElement(new MatrixCell(1, 1), from.Scale.Vertical, to.Scale.Vertical, style);
        AnimateElement(new MatrixCell(2, 0), from.OffsetRight, to.OffsetRight, style);
        AnimateElement(new MatrixCell(2, 1), from.OffsetDown, to.OffsetDown, style);
    }

    /// <summary>Re-points both the full-zoom fit and the on-top cell at the group's new focus tile.</summary>
    public void RetargetFocus(ZoomGroup target)
    {
        // Only the target fit changes here; the transform keeps its live animation until
        // ContinueLegTo replaces it.
        FullZoomFit = target.Fit;
        RaiseFocusTopmost(target.Focus, target.Fit);
    }

    /// <summary>
    /// Sets the chrome-over-preview opacity on every one of the group's cells.
    /// </summary>
    public void SetChromeOverPreviewsOpacity(float opacity)
    {
        foreach (var preview in _previews)
        {
            preview.SetChromeOverPreviewOpacity(opacity);
        }
    }

    /// <summary>
    /// Animates every one of the group's cells' chrome-over-preview opacity along the same eased curve.
    /// </summary>
    public void FadeChromeOverPreviews(IDCompositionAnimation curve)
    {
        foreach (var preview in _previews)
        {
            preview.FadeChromeOverPreview(curve);
        }
    }

    /// <summary>Sets the outline overlay's opacity on every one of the group's cells.</summary>
    public void SetOutlinesOpacity(float opacity)
    {
        foreach (var preview in _previews)
        {
            preview.SetOutlineOpacity(opacity);
        }
    }

    /// <summary>
    /// Animates every one of the group's cells' outline overlay along the same curve.
    /// </summary>
    public void FadeOutlines(IDCompositionAnimation curve)
    {
        foreach (var preview in _previews)
        {
            preview.FadeOutline(curve);
        }
    }

    /// <summary>Reparents every tile back under the scene and removes the wrapper from it.</summary>
    public void Unwrap()
    {
        foreach (var preview in _previews)
        {
            // Removed from the inner visual before reattaching, since the scene cannot take a
            // visual that still has a parent.
            _inner.RemoveVisual(preview.Root);
            _scene.ReattachPreview(preview);
            // Restore the apart look whatever opacities the last leg left behind.
            preview.SetChromeOverPreviewOpacity(1);
            preview.SetOutlineOpacity(1);
        }

        // The wrapper is removed from the scene here, while its composition objects are freed
        // separately in Dispose.
        _scene.RemoveZoomContainer(_outer);
    }

    public void Dispose()
    {
        // Disposed from the transform outward. Unwrap should run first so no cell is still
        // parented beneath a freed visual.
        _transform.Dispose();
        _inner.Dispose();
        _outer.Dispose();
    }

    /// <summary>
    /// Detaches the focus tile and re-attaches it at the inner container's topmost, then has it decode its
    /// wallpaper for the group's full-zoom fit — called both when a group is wrapped and when
    /// <see cref="RetargetFocus"/> switches which tile is on top.
    /// </summary>
    private void RaiseFocusTopmost(DesktopMonitorListPreviewVisual focus, ZoomFit fit)
    {
        // Removal before re-adding makes this a move: the tile ends as the topmost child and is
        // never added twice.
        _inner.RemoveVisual(focus.Root);
        _inner.AddTopVisual(focus.Root);
        focus.DecodeWallpaperForFullZoom(fit);
    }

    /// <summary>Plays one eased animation of a transform element; the animation object is released once the element holds it.</summary>
    private void AnimateElement(MatrixCell cell, double from, double to, AnimationStyle style)
    {
        using var curve = CompositionAnimation.CreateCurve(_compositionDevice, from, to, style);
        _transform.SetMatrixElement(cell, curve);
    }
}
