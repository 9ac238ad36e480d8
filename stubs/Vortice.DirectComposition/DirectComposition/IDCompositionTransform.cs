// Stand-in for Vortice.DirectComposition.IDCompositionTransform (dcomp.dll's IDCompositionTransform), the transform
// object type IDCompositionVisual.SetTransform takes; the only transform object the tree creates is a matrix transform.
using Vortice.InMemory;

namespace Vortice.DirectComposition;

/// <summary>A 2D transform object.</summary>
public class IDCompositionTransform : InMemoryComObject
{
    public IDCompositionTransform(nint nativePtr) : base(nativePtr) => Require<MatrixTransformObject>();
}
