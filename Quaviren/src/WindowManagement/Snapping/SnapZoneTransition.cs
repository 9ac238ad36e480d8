/*
 * Holds a From and To SnapZone pair, and a (From, To) tuple converts to it implicitly.
 */
using static Quaviren.WindowManagement.Snapping.SnapZone;

namespace Quaviren.WindowManagement.Snapping;

readonly record struct SnapZoneTransition(SnapZone From, SnapZone To)
{
    public static implicit operator SnapZoneTransition((SnapZone From, SnapZone To) it) => new(it.From, it.To);
}
