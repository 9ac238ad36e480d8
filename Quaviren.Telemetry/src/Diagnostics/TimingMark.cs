using System.Diagnostics;

namespace Quaviren.Diagnostics;

/// <summary>
/// A moment taken from the monotonic high-resolution clock, to measure how long something took. Unlike
/// <see cref="DateTime.UtcNow"/> it never jumps when the wall clock is set.
/// </summary>
public readonly struct TimingMark
{
    private readonly long _timestamp;

    private TimingMark(long timestamp) => _timestamp = timestamp;

    /// <summary>This moment.</summary>
    public static TimingMark Now => new(Stopwatch.GetTimestamp());

    /// <summary>The time gone by since this mark was taken.</summary>
    public TimeSpan Elapsed => Stopwatch.GetElapsedTime(_timestamp);
}
