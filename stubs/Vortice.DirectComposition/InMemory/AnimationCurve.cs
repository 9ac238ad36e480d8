// Stand-in read-back (not a Vortice type): the animation function an IDCompositionAnimation holds, as DirectComposition
// evaluates it — cubic segments each running from its begin offset to the next one, then an optional end value.
namespace Vortice.InMemory;

/// <summary>
/// One cubic segment: from <see cref="BeginOffset"/> seconds on, until the next segment begins, the value is
/// <c>Constant + Linear·t + Quadratic·t² + Cubic·t³</c> with t the seconds since <see cref="BeginOffset"/>.
/// </summary>
public readonly record struct CubicSegment(double BeginOffset, float Constant, float Linear, float Quadratic, float Cubic)
{
    /// <summary>The segment's value <paramref name="secondsIntoSegment"/> seconds after it begins.</summary>
    public float ValueAfter(double secondsIntoSegment)
    {
        var t = secondsIntoSegment;
        return (float)(Constant + t * (Linear + t * (Quadratic + t * Cubic)));
    }
}

/// <summary>
/// An animation function: its segments in begin order and, once ended, the offset from which it holds
/// <see cref="EndValue"/>. An animated property holds a copy of the function taken when it was set.
/// </summary>
public sealed record AnimationCurve(IReadOnlyList<CubicSegment> Segments, double? EndOffset, float EndValue)
{
    /// <summary>The function with no segments and no end.</summary>
    public static AnimationCurve Empty { get; } = new([], null, 0);

    /// <summary>
    /// The function's value <paramref name="secondsFromStart"/> seconds after the animation started: the end value
    /// from the end offset on, otherwise the segment in force (before the first segment, the first segment's
    /// starting value). An empty function that never ended reads zero.
    /// </summary>
    public float ValueAt(double secondsFromStart)
    {
        if (EndOffset is { } end && secondsFromStart >= end) return EndValue;
        if (Segments.Count == 0) return EndOffset is null ? 0 : EndValue;
        var inForce = Segments[0];
        foreach (var segment in Segments)
        {
            if (segment.BeginOffset > secondsFromStart) break;
            inForce = segment;
        }
        return inForce.ValueAfter(Math.Max(0, secondsFromStart - inForce.BeginOffset));
    }

    /// <summary>The value <paramref name="fromStart"/> after the animation started.</summary>
    public float ValueAt(TimeSpan fromStart) => ValueAt(fromStart.TotalSeconds);
}
