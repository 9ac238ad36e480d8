using Quaviren.Geometry.CoordinateSystems.OverlaySpace;

namespace Quaviren.Geometry;

/// <summary>
/// The desktop grid's rows and columns; desktops fill it row by row.
/// </summary>
public readonly record struct GridShape(int Rows, int Cols)
{
    public int DesktopCount => Rows * Cols;

    /// <summary>
    /// The index one step from <paramref name="index"/> in <paramref name="direction"/>. At an edge it
    /// wraps to the far side of the same row or column when <paramref name="wrap"/> is set, and
    /// stays at <paramref name="index"/> otherwise: on a 2×3 grid, Right from 2 gives 0 with wrap and
    /// 2 without.
    /// </summary>
    public int Neighbor(int index, Direction direction, bool wrap)
    {
        var row = index / Cols;
        var col = index % Cols;
        var (toRow, toCol) = direction switch
        {
            Direction.Left => (row, col - 1),
            Direction.Right => (row, col + 1),
            Direction.Up => (row - 1, col),
            Direction.Down => (row + 1, col),
            _ => (row, col),
        };
        var inside = toRow >= 0 && toRow < Rows && toCol >= 0 && toCol < Cols;
        if (inside) return toRow * Cols + toCol;
        if (!wrap) return index;
        return (toRow + Rows) % Rows * Cols + (toCol + Cols) % Cols;
    }

    /// <summary>
    /// This grid laid out over <paramref name="region"/>, with <paramref name="margin"/> around and
    /// between its cells.
    /// </summary>
    public GridCells In(OverlayRect region, double margin) => new(this, region, margin);
}

/// <summary>
/// A <see cref="GridShape"/> laid out over a region: equal cells, row by row, with the margin around
/// and between them.
/// </summary>
public readonly record struct GridCells(GridShape Shape, OverlayRect Region, double Margin)
{
    /// <summary>
    /// The cell of <paramref name="index"/>: a 2×2 grid over 0,0 1000×600 with a margin of 10 has
    /// 485×285 cells, the fourth at (505, 305).
    /// </summary>
    public OverlayRect CellFor(int index)
    {
        var cellWidth = Math.Max(0, (Region.Width - (Shape.Cols + 1) * Margin) / Shape.Cols);
        var cellHeight = Math.Max(0, (Region.Height - (Shape.Rows + 1) * Margin) / Shape.Rows);
        var row = index / Shape.Cols;
        var col = index % Shape.Cols;
        return new OverlayRect(
            new OverlayPoint(Region.Left + Margin + col * (cellWidth + Margin), Region.Top + Margin + row * (cellHeight + Margin)),
            new OverlaySize(cellWidth, cellHeight));
    }
}
