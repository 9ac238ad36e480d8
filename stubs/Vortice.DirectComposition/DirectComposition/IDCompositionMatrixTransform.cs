// Stand-in for Vortice.DirectComposition.IDCompositionMatrixTransform (dcomp.dll's IDCompositionMatrixTransform): the
// members the tree calls — six 3x2 matrix elements, each a value or an animation; visuals using it follow its changes.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.InMemory;

namespace Vortice.DirectComposition;

/// <summary>A 3x2 matrix transform, the identity until its elements are set (read back with <see cref="ReadBack.Elements"/>).</summary>
public class IDCompositionMatrixTransform : IDCompositionTransform
{
    public IDCompositionMatrixTransform(nint nativePtr) : base(nativePtr) { }

    private Result With(int row, int column, Func<MatrixTransformObject, AnimatableValue> value) =>
        NativeObjects.With<MatrixTransformObject, Result>(this, transform =>
        {
            if (row is < 0 or > 2 || column is < 0 or > 1) return Result.InvalidArg;
            transform.Elements[row * 2 + column] = value(transform);
            return Result.Ok;
        });

    /// <summary>Sets the element at <paramref name="row"/> (0–2) and <paramref name="column"/> (0–1); row 2 is the translation.</summary>
    public Result SetMatrixElement(int row, int column, float value) => With(row, column, _ => AnimatableValue.Of(value));

    /// <summary>Animates one element by a copy of <paramref name="animation"/>'s function, started by the next commit.</summary>
    public Result SetMatrixElement(int row, int column, IDCompositionAnimation animation) =>
        With(row, column, transform => transform.Device.AnimatedBy(animation));
}

/// <summary>A matrix transform's six elements in row order (M11, M12, M21, M22, M31, M32).</summary>
internal sealed class MatrixTransformObject(CompositionDeviceObject device) : DeviceChildObject(device)
{
    private static readonly Type[] Implemented = [typeof(IDCompositionTransform), typeof(IDCompositionMatrixTransform)];
    protected override IReadOnlyCollection<Type> Interfaces => Implemented;

    public readonly AnimatableValue[] Elements = Of(Matrix3x2.Identity);

    public ComposedTransform Compose() => new(Pointer, Elements.Select(it => it.Compose()).ToList());

    /// <summary>A matrix set directly on a visual, read back like a transform object's elements.</summary>
    public static ComposedTransform Compose(Matrix3x2 matrix) => new(0, Of(matrix).Select(it => it.Compose()).ToList());

    private static AnimatableValue[] Of(Matrix3x2 matrix) =>
        [.. new[] { matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.M31, matrix.M32 }.Select(it => AnimatableValue.Of(it))];
}
