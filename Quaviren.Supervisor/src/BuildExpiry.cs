using System.IO;
using System.Reflection.PortableExecutable;

namespace Quaviren.Supervisor;

/// <summary>
/// Decides whether a build has outlived the window of supported testing, so that judgement is
/// structural rather than being replicated as comparisons at every use--something that must be
/// held in one place to be applied everywhere, and which otherwise drifts the moment one copy
/// is changed.
/// </summary>
internal sealed class BuildExpiry
{
    /// <summary>
    /// How long a build remains within the supported testing window.
    /// </summary>
    public const int MaximumSupportedBuildAgeInDays = 30;

    /// <summary>
    /// Whole-second UTC time, as read from the PE header, in production.
    /// </summary>
    private readonly DateTime _buildTimeUtc;

    /// <summary>
    /// How far a build's compile time may lie ahead of "now" before the build is refused.
    /// </summary>
    /// <remarks>
    /// Tolerated during which the build is taken to post-date "now", since its compile time is
    /// read from the assembly rather than the wall clock and clocks differ slightly between
    /// machines. Beyond this it signals the clock having been turned back to evade expiry, and the
    /// build is refused in exactly the same way as one that is too old.
    /// </remarks>
    private static readonly TimeSpan FutureToleranceForClockSkew = TimeSpan.FromDays(1);

    public BuildExpiry(DateTime buildTimeUtc)
    {
        _buildTimeUtc = buildTimeUtc;
    }

    /// <summary>
    /// Reads the running build's time of compile from the assembly stamp the compiler recorded.
    /// </summary>
    /// <remarks>
    /// The PE header timestamp is the moment the build was produced, which is precisely what
    /// expiry is measured against.
    /// </remarks>
    public static BuildExpiry OfRunningBuild()
    {
        // Reads the file on disk, so this throws if the assembly has no file location or cannot be
        // opened.
        return new(
            CompileTimeOf(typeof(BuildExpiry).Assembly.Location));
    }

    /// <summary>
    /// <c>true</c> when running at <paramref name="utcNow"/> would put a build outside the
    /// supported testing window--because it has outlived it, or has been altered to begin in the
    /// future.
    /// </summary>
    /// <remarks>
    /// Handed the current time rather than reading it, so the comparison can be exercised at any
    /// moment without waiting on a build to age.
    /// </remarks>
    public bool IsTooOldToRunAsOf(DateTime utcNow)
    {
        // Both bounds are strict: a build exactly 30 days old, or exactly one day ahead, still
        // runs. For example, a build stamped at noon on day 0 is refused from just after noon on
        // day 30.
        return
            utcNow - _buildTimeUtc > TimeSpan.FromDays(MaximumSupportedBuildAgeInDays)
            || _buildTimeUtc - utcNow > FutureToleranceForClockSkew;
    }

    /// <summary>
    /// The UTC time stamped into the assembly by the compiler.
    /// </summary>
    /// <remarks>
    /// The PE header records whole seconds, so the result has whole-second precision.
    /// </remarks>
    private static DateTime CompileTimeOf(string assemblyPath)
    {
        using FileStream stream = File.OpenRead(assemblyPath);
        using PEReader pe = new(stream);

        // The stamp is a 32-bit field; casting to uint before widening keeps stamps past 2038 from
        // turning negative, so the widest span is 1970 to 2106.
        long unixSeconds = (uint)pe.PEHeaders.CoffHeader.TimeDateStamp;
        return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
    }
}
