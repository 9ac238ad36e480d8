namespace Quaviren.Geometry;

/// <summary>
/// The desktop grid's rows and columns; desktops fill it row by row.
/// </summary>
public readonly record struct GridShape(int Rows, int Cols)
{
    public int DesktopCount => Rows * Cols;
}
