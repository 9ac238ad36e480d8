// Stand-in for Vortice.DirectComposition.IDCompositionVisual (dcomp.dll's IDCompositionVisual): the members the tree
// calls — children in z-order, offsets, transform, clip and content, held in memory until the device commits.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.InMemory;

namespace Vortice.DirectComposition;

/// <summary>A DirectComposition visual. Every setter returns E_INVALIDARG for an object of another device.</summary>
public class IDCompositionVisual : InMemoryComObject
{
    public IDCompositionVisual(nint nativePtr) : base(nativePtr) => Require<VisualObject>();

    private protected Result With(Func<VisualObject, Result> call) => NativeObjects.With(this, call);

    /// <summary>
    /// Adds <paramref name="visual"/> as a child. With a <paramref name="referenceVisual"/> (a child of this visual) the new
    /// child goes just above it when <paramref name="insertAbove"/>, just below it otherwise. Without one, as in
    /// DirectComposition, <paramref name="insertAbove"/> puts it below every other child and false puts it above every
    /// other child. Fails with E_INVALIDARG when the visual already has a parent, is a target's root, is this visual or
    /// one of its ancestors, or when the reference is not a child.
    /// </summary>
    public Result AddVisual(IDCompositionVisual visual, bool insertAbove, IDCompositionVisual? referenceVisual) => With(parent =>
    {
        var child = NativeObjects.Of<VisualObject>(visual);
        var reference = referenceVisual is null ? null : NativeObjects.Of<VisualObject>(referenceVisual);
        if (child.Device != parent.Device || child.Parent is not null || child.RootOf is not null || parent.IsWithin(child)) return Result.InvalidArg;
        int index;
        if (reference is null) index = insertAbove ? 0 : parent.Children.Count;
        else
        {
            var referenceIndex = parent.Children.IndexOf(reference);
            if (referenceIndex < 0) return Result.InvalidArg;
            index = insertAbove ? referenceIndex + 1 : referenceIndex;
        }
        child.AddRef();
        child.Parent = parent;
        parent.Children.Insert(index, child);
        return Result.Ok;
    });

    /// <summary>Removes a child; E_INVALIDARG when <paramref name="visual"/> is not a child of this visual.</summary>
    public Result RemoveVisual(IDCompositionVisual visual) => With(parent =>
    {
        var child = NativeObjects.Of<VisualObject>(visual);
        if (!parent.Children.Remove(child)) return Result.InvalidArg;
        child.Parent = null;
        child.Release();
        return Result.Ok;
    });

    /// <summary>Shows <paramref name="content"/> (a surface; DirectComposition takes any content object) or nothing when null.</summary>
    public Result SetContent(IDCompositionSurface? content) => With(visual =>
    {
        var surface = content is null ? null : NativeObjects.Of<SurfaceObject>(content);
        if (surface is not null && surface.Device != visual.Device) return Result.InvalidArg;
        surface?.AddRef();
        visual.Content?.Release();
        visual.Content = surface;
        return Result.Ok;
    });

    public Result SetOffsetX(float offsetX) => With(visual => Set(ref visual.OffsetX, AnimatableValue.Of(offsetX)));

    /// <summary>Animates the horizontal offset by a copy of <paramref name="animation"/>'s function, started by the next commit.</summary>
    public Result SetOffsetX(IDCompositionAnimation animation) => With(visual => Set(ref visual.OffsetX, visual.Device.AnimatedBy(animation)));

    public Result SetOffsetY(float offsetY) => With(visual => Set(ref visual.OffsetY, AnimatableValue.Of(offsetY)));

    /// <summary>Animates the vertical offset by a copy of <paramref name="animation"/>'s function, started by the next commit.</summary>
    public Result SetOffsetY(IDCompositionAnimation animation) => With(visual => Set(ref visual.OffsetY, visual.Device.AnimatedBy(animation)));

    /// <summary>Sets the transform to a fixed matrix, replacing any transform object.</summary>
    public Result SetTransform(Matrix3x2 matrix) => With(visual =>
    {
        visual.TransformObject?.Release();
        visual.TransformObject = null;
        visual.Matrix = matrix;
        return Result.Ok;
    });

    /// <summary>Sets the transform to a transform object, whose later changes the visual follows; null clears the transform.</summary>
    public Result SetTransform(IDCompositionTransform? transform) => With(visual =>
    {
        var transformObject = transform is null ? null : NativeObjects.Of<MatrixTransformObject>(transform);
        if (transformObject is not null && transformObject.Device != visual.Device) return Result.InvalidArg;
        transformObject?.AddRef();
        visual.TransformObject?.Release();
        visual.TransformObject = transformObject;
        visual.Matrix = null;
        return Result.Ok;
    });

    /// <summary>Clips the visual and its children to <paramref name="rect"/> (left, top, right, bottom) in its own space.</summary>
    public Result SetClip(RawRectF rect) => With(visual =>
    {
        visual.Clip = rect;
        return Result.Ok;
    });

    private protected static Result Set(ref AnimatableValue property, AnimatableValue value)
    {
        property = value;
        return Result.Ok;
    }
}

/// <summary>A visual's state.</summary>
internal sealed class VisualObject(CompositionDeviceObject device) : DeviceChildObject(device)
{
    private static readonly Type[] Implemented = [typeof(IDCompositionVisual), typeof(IDCompositionVisual3)];
    protected override IReadOnlyCollection<Type> Interfaces => Implemented;

    public VisualObject? Parent;
    public TargetObject? RootOf;

    /// <summary>The children from bottom to top.</summary>
    public readonly List<VisualObject> Children = [];

    public AnimatableValue OffsetX = AnimatableValue.Of(0);
    public AnimatableValue OffsetY = AnimatableValue.Of(0);
    public AnimatableValue Opacity = AnimatableValue.Of(1);
    public Matrix3x2? Matrix;
    public MatrixTransformObject? TransformObject;
    public RawRectF? Clip;
    public SurfaceObject? Content;

    /// <summary>Whether this visual is <paramref name="visual"/> or lies beneath it.</summary>
    public bool IsWithin(VisualObject visual)
    {
        for (var at = this; at is not null; at = at.Parent)
            if (at == visual) return true;
        return false;
    }

    public ComposedVisual Compose() => new(
        Pointer,
        OffsetX.Compose(),
        OffsetY.Compose(),
        TransformObject?.Compose() ?? (Matrix is { } matrix ? MatrixTransformObject.Compose(matrix) : null),
        Clip,
        Opacity.Compose(),
        Content?.Compose(),
        Children.Select(it => it.Compose()).ToList());

    protected override void OnDestroyed()
    {
        foreach (var child in Children)
        {
            child.Parent = null;
            child.Release();
        }
        Children.Clear();
        TransformObject?.Release();
        Content?.Release();
        base.OnDestroyed();
    }
}
