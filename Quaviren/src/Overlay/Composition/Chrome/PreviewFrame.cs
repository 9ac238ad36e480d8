/*
 * Draws a thin rounded outline around a scaled window preview as its own composition visual.
 * `SizeFor` works out how large the preview appears on screen for a given scale and rasterizes an
 * outline bitmap at exactly that pixel size. It then gives the visual a transform that undoes the
 * preview's scale, so each bitmap pixel lands on one device pixel. Bitmaps come from the shared
 * content factory under a key built from size and corner radius. Frames with the same outline can
 * therefore use the same surface.
 */
using Quaviren.Composition;
using Quaviren.Composition.Rasterization;
using Quaviren.Foundation.Appearance;
using Quaviren.Geometry;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using SkiaSharp;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition.Chrome;

internal sealed class PreviewFrame : IDisposable
{
    private static readonly Colour OutlineColour = new(0xFF, 0xFF, 0xFF, 0xCC);
    private const double Thickness = 2;
    public const double OutlineRoom = Thickness + 1;

    private readonly CompositionContentFactory _contentFactory;
    private readonly ScreenRect _source;
    private readonly double _cornerRadius;
    private readonly IDCompositionVisual _visual;

    public PreviewFrame(CompositionContentFactory contentFactory, ScreenRect source, double cornerRadius, CompositionDevice compositionDevice)
    {
        _contentFactory = contentFactory;
        _source = source;
        _cornerRadius = cornerRadius;
        _visual = compositionDevice.CreateVisual();
    }

    public Vortice.DirectComposition.IDCompositionVisual Visual => _visual;

    /// <summary>
    /// Draws the outline at the size the preview lands at on screen for <paramref name="scale"/>, in
    /// device pixels so it stays crisp, and counter-scales it back into the preview's own space with
    /// the ring reaching out around the content. A 1920 by 1080 source at scale 0.25 gets a 480 by 270
    /// outline with its ring 3 pixels outside.
    /// </summary>
    public void SizeFor(PerAxisScale scale)
    {
        // `Math.Max` keeps the bitmap at least 1 by 1 when a small source at a small scale rounds
        // to zero.
        var contentSize = new PixelSize(
            Math.Max(1, (int)Math.Round(_source.Width * scale.Horizontal)),
            Math.Max(1, (int)Math.Round(_source.Height * scale.Vertical)));
        // With `OutlineRoom` at 3, the ring is 3 pixels on every side.
        var ring = (int)Math.Ceiling(OutlineRoom);
        _visual.SetContent(_contentFactory.BitmapSurface(OutlineKey(contentSize), () => RenderOutline(contentSize, ring)));
        // At scale 0.25 this scales by 4 and shifts by -12 in preview space. The preview's own
        // 0.25 scale turns that back into a 3-pixel shift on screen.
        _visual.SetTransform(new System.Numerics.Matrix3x2(
            (float)(1 / scale.Horizontal), 0, 0, (float)(1 / scale.Vertical),
            (float)(-ring / scale.Horizontal), (float)(-ring / scale.Vertical)));
    }

    private string OutlineKey(PixelSize size) => $"previewframe:{size.Width}x{size.Height}:r{_cornerRadius:0}";

    private PremultipliedBgraPixelBuffer RenderOutline(PixelSize contentSize, int ring)
    {
        var (contentWidth, contentHeight) = contentSize;
        // For 480 by 270 content and a ring of 3, the bitmap is 486 by 276.
        var framedSize = new PixelSize(contentWidth + 2 * ring, contentHeight + 2 * ring);
        return VectorRasterizer.Rasterize(framedSize, canvas =>
        {
            var width = contentWidth + 2 * ring;
            var height = contentHeight + 2 * ring;
            // With even-odd filling, the outer rectangle minus the rounded content rectangle gives
            // the band between them, which is filled opaque black.
            using var band = new SKPath { FillType = SKPathFillType.EvenOdd };
            band.AddRect(new SKRect(0, 0, width, height));
            band.AddRoundRect(
                new SKRoundRect(SKRect.Create(ring, ring, contentWidth, contentHeight),
                    (float)_cornerRadius));
            using var clear = SkiaPaint.Fill(SKColors.Black);
            canvas.DrawPath(band, clear);
            using var outline = SkiaPaint.Stroke(OutlineColour, Thickness);
            // The stroke sits on a rectangle half its thickness outside the content, here at 2,2
            // sized 482 by 272, so the 2-pixel line runs just outside the content edge. The radius
            // grows by the same half-thickness so the curves stay concentric.
            canvas.DrawRoundRect(
                new SKRoundRect(
                    SKRect.Create((float)(ring - Thickness / 2), (float)(ring - Thickness / 2),
                        (float)(contentWidth + Thickness), (float)(contentHeight + Thickness)),
                    (float)(_cornerRadius + Thickness / 2)),
                outline);
        });
    }

    public void Dispose()
    {
        _visual.Dispose();
    }
}
