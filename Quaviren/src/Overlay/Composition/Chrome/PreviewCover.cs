/*
 * Freezes a piece of the screen as an image: `Capture` grabs the given screen rectangle, uploads
 * it as a composition surface and puts that surface on a new visual. Callers place the visual over
 * an overlay cell, and disposing the cover releases both objects.
 */
using System.Numerics;
using Quaviren.Composition.Rasterization;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Interop;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition.Chrome;

internal sealed class PreviewCover : IDisposable
{
    public static PreviewCover Capture(ScreenRect previewOnScreen, CompositionDevice compositionDevice)
    {
        // The capture is taken once here, so the cover keeps showing this moment rather than live
        // content.
        var surface = compositionDevice.CreateSurfaceFromPixels(ScreenCapture.PremultipliedBgra(previewOnScreen));
        var visual = compositionDevice.CreateVisual();
        visual.SetContent(surface);
        return new PreviewCover(visual, surface);
    }

    private readonly IDCompositionVisual _visual;
    private readonly IDCompositionSurface _surface;

    private PreviewCover(IDCompositionVisual visual, IDCompositionSurface surface)
    {
        _visual = visual;
        _surface = surface;
    }

    public IDCompositionVisual Visual => _visual;

    /// <summary>
    /// Only a translation to the cell's top-left corner is applied, so the captured pixels keep
    /// their size.
    /// </summary>
    public void PlaceOver(OverlayRect cell) =>
        _visual.SetTransform(Matrix3x2.CreateTranslation((float)cell.Left, (float)cell.Top));

    public void Dispose()
    {
        _visual.Dispose();
        _surface.Dispose();
    }
}
