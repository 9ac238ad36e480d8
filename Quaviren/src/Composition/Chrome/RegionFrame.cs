using Quaviren.Appearance;
using Quaviren.Composition.Rasterization;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Geometry.VanaraEX.PInvokeEX;
using SkiaSharp;
using Vortice.DirectComposition;
using Serilog;
using System.Numerics;
using static Quaviren.Composition.Rasterization.VectorRasterizer;
using static Vanara.PInvoke.User32;
using static SkiaSharp.SKPathFillType;
using static System.Math;

namespace Quaviren.Composition.Chrome;

internal sealed class RegionFrame(
    CompositionContentFactory contentFactory,
    ScreenRect source,
    bool isCurrent,
    double cornerRadius
) : IDisposable
{
    /// <summary>
    /// The ring argument of the renderers is the margin around the content on each side. The
    /// bitmaps are content + 2 * ring in each dimension.
    /// </summary>
    private const double Thickness = 2;
    // The room for the dark ring drawn between the artwork and each region's own frame.
    public const double OutlineRoom = 3;

    private const byte CurrentTintAlpha = 32;
    private bool _isCurrent = isCurrent;
    private readonly IDCompositionVisual _visual = App.CompositionDevice.CreateVisual();
    private readonly IDCompositionVisual _wash   = App.CompositionDevice.CreateVisual();

    public IDCompositionVisual Visual     => _visual;
    public IDCompositionVisual WashVisual => _wash;

    private static readonly Colour StandardOutlineColour = new(255, 255, 255, 204);

    private static readonly Colour CurrentOutlineColour = new(0x4F, 0xC3, 0xF7, 0xFF);

    private static readonly Colour CurrentTint = new(0x33, 0x99, 0xFF, CurrentTintAlpha);

    /// <summary>
    /// This only records the state. The keys and renders read it, so the surfaces must be rebuilt
    /// before a change shows.
    /// </summary>
    public void SetCurrent(bool isCurrent)
    {
        _isCurrent = isCurrent;
    }

    private string OutlineKey(int width, int height)
    {
        // Current and normal states key to different surfaces, so a state change never reuses the
        // other state's bitmap.
        return $"regionframe:{width}x{height}:r{cornerRadius:0}:{(_isCurrent ? "current" : "normal")}";
    }

    private string WashKey(int width, int height)
    {
        return $"regionwash:{width}x{height}:r{cornerRadius:0}:{(_isCurrent ? "current" : "none")}";
    }

    private byte[] RenderOutline(int contentWidth, int contentHeight, int ring)
    {
        return Rasterize(
            contentWidth + 2 * ring,
            contentHeight + 2 * ring,
            canvas =>
            {
                var outerWidth  = contentWidth + 2 * ring;
                var outerHeight = contentHeight + 2 * ring;

                // Cut the artwork's own rounded shape out of the band, leaving only a ring around it, so the dark ring reads as a gap between the artwork and the frame rather than a mask over the image.
                using var band = new SKPath();
                // Even-odd filling makes the inner rounded rect a hole, so only the band around it
                // is painted.
                band.FillType = EvenOdd;
                band.AddRect(new(0, 0, outerWidth, outerHeight));
                band.AddRoundRect(new(
                    SKRect.Create(ring, ring, contentWidth, contentHeight),
                    (float) cornerRadius));

                using var bandPaint = SkiaPaint.Fill(SKColors.Black);
                canvas.DrawPath(band, bandPaint);

                // A 2px stroke centred 1px outside the artwork's own edge.
                using var paint = SkiaPaint.Stroke(_isCurrent ? CurrentOutlineColour : StandardOutlineColour, Thickness);
                // The stroke rectangle grows by one pixel each side and its radius by one.
                // Example: a 200x100 content area with a ring of 3 is stroked at (2, 2) sized
                // 202x102.
                canvas.DrawRoundRect(new(
                        SKRect.Create(ring - 1, ring - 1, contentWidth + 2, contentHeight + 2),
                        (float) (cornerRadius + 1)),
                    paint);
            });
    }

    // The wash fills the artwork's own rounded shape, and only for the current region.
    private byte[] RenderWash(int contentWidth, int contentHeight, int ring)
    {
        return Rasterize(
            contentWidth + 2 * ring,
            contentHeight + 2 * ring,
            canvas =>
            {
                // A surface that is not current stays transparent but keeps the same size as the
                // outline.
                if (!_isCurrent)
                {
                    return;
                }

                using var paint = SkiaPaint.Fill(CurrentTint);
                canvas.DrawRoundRect(new(
                        SKRect.Create(ring, ring, contentWidth, contentHeight),
                        (float) cornerRadius),
                    paint);
            });
    }

    public void Dispose()
    {
        _visual.Dispose();
        _wash.Dispose();
    }
}
