/*
 * Holds a visual and a surface handed in from outside and places the visual by translation alone
 * at an overlay rect's top-left, so its content keeps its own pixel size. Dispose releases both,
 * so the cover owns them once it is constructed.
 */
using SkiaSharp;
using Vortice.DirectComposition;
using Quaviren.Geometry.OverlaySpace;
using System.Numerics;
using static Quaviren.Composition.Rasterization.VectorRasterizer;
using static Vanara.PInvoke.User32;
using static SkiaSharp.SKPathFillType;

namespace Quaviren.Composition.Chrome;

internal sealed class RegionCover : IDisposable
{
    private readonly IDCompositionVisual _visual;
    private readonly IDCompositionSurface _surface;

    public IDCompositionVisual Visual => _visual;

    public RegionCover(IDCompositionVisual visual, IDCompositionSurface surface)
    {
        _visual = visual;
        _surface = surface;
    }

    public void PlaceOver(OverlayRect overlayRect)
    {
        _visual.SetTransform(Matrix3x2.CreateTranslation((float) overlayRect.Left, (float) overlayRect.Top));
    }

    public void Dispose()
    {
        _visual.Dispose();
        _surface.Dispose();
    }
}
