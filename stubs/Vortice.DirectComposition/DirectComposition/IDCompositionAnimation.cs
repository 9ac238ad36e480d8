// Stand-in for Vortice.DirectComposition.IDCompositionAnimation (dcomp.dll's IDCompositionAnimation): the members the
// tree calls — an animation function built of cubic segments and an end, which a property copies when it is set.
using SharpGen.Runtime;
using Vortice.InMemory;

namespace Vortice.DirectComposition;

/// <summary>A DirectComposition animation function (read back with <see cref="ReadBack.Curve"/>).</summary>
public class IDCompositionAnimation : InMemoryComObject
{
    public IDCompositionAnimation(nint nativePtr) : base(nativePtr) => Require<AnimationObject>();

    private Result With(Func<AnimationObject, Result> call) => NativeObjects.With(this, call);

    /// <summary>Clears the function: no segments and no end.</summary>
    public Result Reset() => With(animation =>
    {
        animation.Segments.Clear();
        animation.EndOffset = null;
        animation.EndValue = 0;
        return Result.Ok;
    });

    /// <summary>
    /// Appends a cubic segment in force from <paramref name="beginOffset"/> seconds. E_INVALIDARG when the offset is
    /// negative or not finite, earlier than the previous segment's, or the function has already ended.
    /// </summary>
    public Result AddCubic(double beginOffset, float constantCoefficient, float linearCoefficient, float quadraticCoefficient, float cubicCoefficient) => With(animation =>
    {
        if (animation.EndOffset is not null || !double.IsFinite(beginOffset) || beginOffset < 0) return Result.InvalidArg;
        if (animation.Segments.Count > 0 && beginOffset < animation.Segments[^1].BeginOffset) return Result.InvalidArg;
        animation.Segments.Add(new CubicSegment(beginOffset, constantCoefficient, linearCoefficient, quadraticCoefficient, cubicCoefficient));
        return Result.Ok;
    });

    /// <summary>
    /// Ends the function: from <paramref name="endOffset"/> seconds on it holds <paramref name="endValue"/>. E_INVALIDARG
    /// when it has already ended or the offset lies before the last segment's begin.
    /// </summary>
    public Result End(double endOffset, float endValue) => With(animation =>
    {
        if (animation.EndOffset is not null || !double.IsFinite(endOffset) || endOffset < 0) return Result.InvalidArg;
        if (animation.Segments.Count > 0 && endOffset < animation.Segments[^1].BeginOffset) return Result.InvalidArg;
        animation.EndOffset = endOffset;
        animation.EndValue = endValue;
        return Result.Ok;
    });
}

/// <summary>An animation's function as it is being built.</summary>
internal sealed class AnimationObject(CompositionDeviceObject device) : DeviceChildObject(device)
{
    private static readonly Type[] Implemented = [typeof(IDCompositionAnimation)];
    protected override IReadOnlyCollection<Type> Interfaces => Implemented;

    public readonly List<CubicSegment> Segments = [];
    public double? EndOffset;
    public float EndValue;

    /// <summary>A copy of the function as it stands.</summary>
    public AnimationCurve Curve() => new(Segments.ToArray(), EndOffset, EndValue);
}

/// <summary>
/// A property's value: a constant, or a copied animation function that the first commit after it was set starts.
/// </summary>
internal sealed class AnimatableValue
{
    private readonly float _constant;
    private readonly AnimationCurve? _curve;
    private int? _startedAtCommit;
    private long? _startedAt;

    private AnimatableValue(float constant, AnimationCurve? curve)
    {
        _constant = constant;
        _curve = curve;
    }

    public static AnimatableValue Of(float constant) => new(constant, null);

    public static AnimatableValue Of(AnimationCurve curve) => new(0, curve);

    public void Start(int commit, long timestamp)
    {
        _startedAtCommit ??= commit;
        _startedAt ??= timestamp;
    }

    public ComposedValue Compose() => new(_constant, _curve, _startedAtCommit, _startedAt);
}
