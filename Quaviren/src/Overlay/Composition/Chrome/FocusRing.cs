using System.Numerics;
using Quaviren.Composition;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Composition.Rasterization;
using Quaviren.Foundation.Appearance;
using Quaviren.Geometry;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Settings.Animations;
using SkiaSharp;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition.Chrome;

/// <summary>
/// One hover's stroke around the highlighted desktop's cell. One visual, placed at the cell's rectangle
/// in overlay space and rasterised at its size, the stroke drawn just inside its edges.
/// </summary>
internal sealed class FocusRing : IDisposable
{
    private const double Thickness = 5;

    /// <summary>
    /// Amber — a solid accent reads against any wallpaper.
    /// </summary>
    private static readonly Colour RingColour = new(255, 193, 7, 255);

    /// <summary>
    /// The ring snaps to the focused cell immediately — only its opacity eases in, and only when a
    /// different cell arrives.
    /// </summary>
    private static readonly AnimationStyle AppearFade = new(TimeSpan.FromMilliseconds(100), new EasingCurve(3, 0));

    private readonly CompositionContentFactory _contentFactory;
    private readonly CompositionDevice _compositionDevice;
    private readonly double _cornerRadius;
    private readonly IDCompositionVisual _visual;

    /// <summary>The cell shown last — the stroke eases in only when a fresh cell arrives, never when
    /// the same cell is asked for again.</summary>
    private OverlayRect? _placedCell;

    public IDCompositionVisual Visual => _visual;

    public FocusRing(CompositionContentFactory contentFactory, double cornerRadius, CompositionDevice compositionDevice)
    {
        _contentFactory = contentFactory;
        _cornerRadius = cornerRadius;
        _compositionDevice = compositionDevice;
        _visual = _compositionDevice.CreateVisual();
        Hide();
    }

    /// <summary>
    /// Places the stroke on <paramref name="cell"/>, the highlighted desktop's cell rectangle in overlay
    /// space, and fades it in when <paramref name="cell"/> differs from the one shown last.
    /// </summary>
    public void Show(OverlayRect cell)
    {
        // Rounded up to whole pixels so the bitmap always covers the full cell, even when the
        // cell's edges fall between pixels.
        var size = new PixelSize((int)Math.Ceiling(cell.Width), (int)Math.Ceiling(cell.Height));
        _visual.SetContent(_contentFactory.BitmapSurface(Key(size), () => RenderRing(size)));
        _visual.SetTransform(new Matrix3x2(1, 0, 0, 1, (float)cell.Left, (float)cell.Top));
        // Compared by value, so the same rectangle shown again keeps its current opacity and does
        // not flash.
        if (_placedCell != cell)
        {
            FadeIn();
        }

        _placedCell = cell;
    }

    /// <summary>
    /// Eases the ring's opacity in along the composition clock.
    /// </summary>
    private void FadeIn()
    {
        using var curve = CompositionAnimation.CreateCurve(_compositionDevice, 0, 1, AppearFade);
        _visual.SetOpacity(curve);
    }

    /// <summary>Clears any highlight — the ring is scaled to nothing until a cell is shown again.</summary>
    public void Hide()
    {
        // Hidden by scaling to zero rather than by changing opacity, so a later Show needs only
        // its own transform and fade.
        _visual.SetTransform(Matrix3x2.CreateScale(0));
        _placedCell = null;
    }

    /// <summary>
    /// Keyed on the size and <see cref="_cornerRadius"/> so a resize or a different radius never serves
    /// stale content.
    /// </summary>
    private string Key(PixelSize size) => $"focusring:{size.Width}x{size.Height}:r{_cornerRadius:0}";

    private PremultipliedBgraPixelBuffer RenderRing(PixelSize size)
    {
        var (width, height) = size;
        return VectorRasterizer.Rasterize(size, canvas =>
        {
            // The outer radius exceeds the cell's radius by three, and the stroke path is drawn at
            // half the thickness inward, so the stroke's outer edge follows this outer radius.
            var outerRadius = _cornerRadius + 3;
            // The path is inset by half the thickness so the whole stroke, which is centred on the
            // path, stays inside the bitmap.
            var ring = SKRect.Create(
                (float)(Thickness / 2), (float)(Thickness / 2),
                (float)(width - Thickness), (float)(height - Thickness));
            using var paint = SkiaPaint.Stroke(RingColour, Thickness);
            canvas.DrawRoundRect(new SKRoundRect(ring, (float)(outerRadius - Thickness / 2)), paint);
        });
    }

    public void Dispose() => _visual.Dispose();
}
