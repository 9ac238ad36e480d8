using System;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowManagement.Snapping;

/// <summary>
/// Where a point is on the snap map, a three-by-three partition of the map's bounds.
/// </summary>
internal readonly record struct SnapCell(
    /// <summary>Across's third.</summary>
    SnapCellColumn Column,

    /// <summary>Down's third.</summary>
    SnapCellRow Row)
{
    /// <summary>The cell the point falls in, partitioning the map's bounds into thirds</summary>
    public static SnapCell For(ScreenRect map, ScreenPoint click) =>
        new(
            ColumnAcross((click.Right - map.Left) / map.Width),
            RowDown((click.Down - map.Top) / map.Height)
        );

    /// <summary>
    /// The zone the cell snaps the window to, or null for the bottom cell of the centre column.
    /// </summary>
    public SnapZone? TargetZone =>
        this switch
        {
            { Column: SnapCellColumn.Left, Row: SnapCellRow.Top } => SnapZone.TopLeft,
            { Column: SnapCellColumn.Left, Row: SnapCellRow.Middle } => SnapZone.LeftEdge,
            { Column: SnapCellColumn.Left, Row: SnapCellRow.Bottom } => SnapZone.BottomLeft,

            { Column: SnapCellColumn.Center, Row: SnapCellRow.Top } => SnapZone.VerticallyMaximized,
            { Column: SnapCellColumn.Center, Row: SnapCellRow.Middle } => SnapZone.Maximized,
            { Column: SnapCellColumn.Center, Row: SnapCellRow.Bottom } => null,

            { Column: SnapCellColumn.Right, Row: SnapCellRow.Top } => SnapZone.TopRight,
            { Column: SnapCellColumn.Right, Row: SnapCellRow.Middle } => SnapZone.RightEdge,
            { Column: SnapCellColumn.Right, Row: SnapCellRow.Bottom } => SnapZone.BottomRight,

            _ => throw new ArgumentOutOfRangeException(
                nameof(this.Column),
                (this.Column, this.Row),
                "the nine cells above are the whole 3×3 map"
            ),
        };

    /// <summary>
    /// A fraction of exactly one third or two thirds falls in Center. For example, 0.2 is Left, 0.5
    /// is Center and 0.9 is Right. Points outside the bounds give fractions below 0 or above 1 and
    /// still land in Left or Right.
    /// </summary>
    private static SnapCellColumn ColumnAcross(double fraction) =>
        fraction < 1.0 / 3.0 ? SnapCellColumn.Left
        : fraction > 2.0 / 3.0 ? SnapCellColumn.Right
        : SnapCellColumn.Center;

    /// <summary>
    /// Rows use the same thresholds as columns: below one third is Top, above two thirds is Bottom,
    /// and the boundaries belong to Middle.
    /// </summary>
    private static SnapCellRow RowDown(double fraction) =>
        fraction < 1.0 / 3.0 ? SnapCellRow.Top
        : fraction > 2.0 / 3.0 ? SnapCellRow.Bottom
        : SnapCellRow.Middle;
}
