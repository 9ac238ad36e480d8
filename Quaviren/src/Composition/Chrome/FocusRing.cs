/*
 * Draws a rounded stroke ring around an overlay rect as a rasterized bitmap surface on a visual
 * that starts hidden. Show rasterizes the ring at the rect's size, rounded up to whole pixels,
 * through the content factory under a key made from that size and the radius. It then moves the
 * visual to the rect's corner at scale one, and Hide scales it to zero. FadeIn and MakeSteady set
 * opacity through the visual's IDCompositionVisual3 interface, either from an animation or at
 * full.
 */
using Quaviren.Appearance;
using Quaviren.Composition.Rasterization;
using Quaviren.Geometry.OverlaySpace;
using SkiaSharp;
using Vortice.DirectComposition;
using static Vanara.PInvoke.User32;

namespace Quaviren.Composition.Chrome;

internal sealed class FocusRing : IDisposable
{
    private const           double Thickness  = 3;
    private static readonly Colour RingColour = new(255, 193, 7, 255);
    private readonly CompositionContentFactory _contentFactory;
    private readonly double _cornerRadius;

    private readonly IDCompositionVisual _visual;

    public IDCompositionVisual Visual => _visual;

    public FocusRing(CompositionContentFactory contentFactory, double cornerRadius)
    {
        _contentFactory = contentFactory;
        _cornerRadius   = cornerRadius;
        _visual         = App.CompositionDevice.CreateVisual();
        Hide();
    }

    public void Show(OverlayRect overlayRect)
    {
        // Rounded up, so a rect 100.4 wide gets a 101-pixel bitmap and the stroke's outer edge is
        // not cut off.
        var width  = (int) Math.Ceiling(overlayRect.Width);
        var height = (int) Math.Ceiling(overlayRect.Height);
        _visual.SetContent(_contentFactory.BitmapSurface(Key(width, height), width, height, () => RenderRing(width, height)));
        _visual.SetTransform(new(1, 0, 0, 1, (float) overlayRect.Left, (float) overlayRect.Top));
    }

    public void Hide()
    {
        _visual.SetTransform(System.Numerics.Matrix3x2.CreateScale(0));
    }

    public void FadeIn(IDCompositionAnimation opacity)
    {
        using var visual3 = _visual.QueryInterface<IDCompositionVisual3>();
        visual3.SetOpacity(opacity);
    }

    public void MakeSteady()
    {
        using var visual3 = _visual.QueryInterface<IDCompositionVisual3>();
        visual3.SetOpacity(1);
    }

    private string Key(int width, int height)
    {
        // The radius is formatted with no decimals, so radii that round to the same whole number
        // give the same key.
        return $"focusring:{width}x{height}:r{_cornerRadius:0}";
    }

    private byte[] RenderRing(int width, int height)
    {
        return VectorRasterizer.Rasterize(
            width,
            height,
            canvas =>
            {
                // The stroke of width Thickness is stroked inset by half its width inside the rect, so the corner radius is raised by Thickness to keep it as close as possible and not leave a diagonal gap at the corners.
                var corner    = _cornerRadius + Thickness;
                // With Thickness 3 and a width of 100, the stroke's centre line runs from 1.5 to
                // 98.5, so its outer edge touches the bitmap's border. The radius drawn works out
                // to the corner radius plus 1.5.
                var rectangle = SKRect.Create((float) (Thickness / 2), (float) (Thickness / 2), (float) (width - Thickness), (float) (height - Thickness));
                using var paint = SkiaPaint.Stroke(RingColour, Thickness);
                canvas.DrawRoundRect(new(rectangle, (float) (corner - Thickness / 2)), paint);
            });
    }

    public void Dispose()
    {
        _visual.Dispose();
    }
}
