// Stand-in for Vortice.DirectComposition.IDCompositionVisual3 (dcomp.dll's IDCompositionVisual3, reached from a visual
// through QueryInterface): the members the tree calls — the visual's opacity, a value or an animation.
using SharpGen.Runtime;
using Vortice.InMemory;

namespace Vortice.DirectComposition;

/// <summary>The IDCompositionVisual3 interface of a visual (in Vortice it derives from IDCompositionVisual through Visual2 and VisualDebug).</summary>
public class IDCompositionVisual3 : IDCompositionVisual
{
    public IDCompositionVisual3(nint nativePtr) : base(nativePtr) { }

    /// <summary>Sets the opacity of the visual and its subtree (1 is opaque, 0 invisible).</summary>
    public Result SetOpacity(float opacity) => With(visual => Set(ref visual.Opacity, AnimatableValue.Of(opacity)));

    /// <summary>Animates the opacity by a copy of <paramref name="animation"/>'s function, started by the next commit.</summary>
    public Result SetOpacity(IDCompositionAnimation animation) => With(visual => Set(ref visual.Opacity, visual.Device.AnimatedBy(animation)));
}
