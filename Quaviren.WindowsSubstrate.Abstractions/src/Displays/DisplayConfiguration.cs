/*
 * Models a display layout as an ordered list of per-monitor settings, with value equality so that
 * two snapshots holding equal monitors in the same order compare and hash alike.
 */
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowsSubstrate.Abstractions.Displays;

public sealed class DisplayConfiguration : IEquatable<DisplayConfiguration>
{
    private readonly IReadOnlyList<MonitorConfiguration> _monitors;

    public DisplayConfiguration(IReadOnlyList<MonitorConfiguration> monitors)
    {
        _monitors = monitors;
    }

    /// <summary>
    /// Order matters: the same monitors listed in a different order are unequal.
    /// </summary>
    public bool Equals(DisplayConfiguration? other) =>
        other is not null && _monitors.SequenceEqual(other._monitors);

    public override bool Equals(object? obj) => Equals(obj as DisplayConfiguration);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var monitor in _monitors)
        {
            // Monitors are added in list order, which keeps the hash consistent with the
            // order-sensitive Equals.
            hash.Add(monitor);
        }
        return hash.ToHashCode();
    }

    public readonly record struct MonitorConfiguration(
        ScreenRect Bounds,
        ScreenRect WorkArea,
        bool IsPrimary,
        uint EffectiveDpi);
}
