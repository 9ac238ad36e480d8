/*
 * Shows a tinted rectangle over an overlay area. The solid visual is stretched and moved by its
 * transform to cover the rect, and it is hidden by scaling it to nothing, so the visual stays in
 * the tree and only its transform changes.
 */
using Quaviren.Geometry.OverlaySpace;
using Vortice.DirectComposition;
using System.Numerics;
using static Vanara.PInvoke.User32;
using static VorticeEX.DirectCompositionEX.IDCompositionVisualEX;

namespace Quaviren.Composition.Chrome;

internal sealed class DragHighlight : IDisposable
{
    private readonly IDCompositionVisual _visual;

    public IDCompositionVisual Visual => _visual;

    public DragHighlight(CompositionContentFactory contentFactory)
    {
        _visual = contentFactory.CreateSolidVisual(new(0x33, 0x99, 0xFF, 0x66));
        Hide();
    }

    public void Show(OverlayRect overlayRect)
    {
        _visual.SetTransform(new((float) overlayRect.Width, 0, 0, (float) overlayRect.Height, (float) overlayRect.Left, (float) overlayRect.Top));
    }

    public void Hide()
    {
        _visual.SetTransform(Matrix3x2.CreateScale(0));
    }

    public void Dispose()
    {
        _visual.Dispose();
    }
}
