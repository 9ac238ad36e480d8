// Stand-in read-back (not a Vortice type): the current, uncommitted state of live DirectComposition objects, for tests.
using Vortice.DirectComposition;

namespace Vortice.InMemory;

/// <summary>Read-back of live objects' current state, committed or not.</summary>
public static class ReadBack
{
    /// <summary>The animation function <paramref name="animation"/> holds now.</summary>
    public static AnimationCurve Curve(this IDCompositionAnimation animation) =>
        NativeObjects.With<AnimationObject, AnimationCurve>(animation, it => it.Curve());

    /// <summary>The pixels <paramref name="surface"/> holds after its last EndDraw.</summary>
    public static ComposedSurface Drawn(this IDCompositionSurface surface) =>
        NativeObjects.With<SurfaceObject, ComposedSurface>(surface, it => it.Compose());

    /// <summary>The elements <paramref name="transform"/> holds now (animations not started until the device commits).</summary>
    public static ComposedTransform Elements(this IDCompositionMatrixTransform transform) =>
        NativeObjects.With<MatrixTransformObject, ComposedTransform>(transform, it => it.Compose());
}
