/*
 * Defines two immutable value records: a grid cell with position, span and optional target zone,
 * and a route made of keystrokes.
 */
using System.Collections.Generic;
using Quaviren.Geometry;

namespace Quaviren.WindowManagement.Snapping;

internal readonly record struct SnapMapCell(
    int Column,
    int Row,
    int ColumnSpan,
    int RowSpan,
    SnapZone? TargetZone);

internal readonly record struct SnapZoneRoute(IReadOnlyList<ShellSnapKeystroke> Keystrokes)
{
    /// <summary>
    /// Stores the given list reference itself, so later changes to that list show through the
    /// route.
    /// </summary>
    public static SnapZoneRoute Direct(IReadOnlyList<ShellSnapKeystroke> keystrokes)
    {
        return new SnapZoneRoute(keystrokes);
    }
}
