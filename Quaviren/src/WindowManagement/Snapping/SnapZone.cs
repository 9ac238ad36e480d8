namespace Quaviren.WindowManagement.Snapping;

/// <summary>The three columns of the snap zone grid, left to right.</summary>
internal enum SnapCellColumn { Left, Center, Right }

/// <summary>The three rows of the snap zone grid, top to bottom.</summary>
internal enum SnapCellRow { Top, Middle, Bottom }

/// <summary>
/// The zones a window can be snapped to.
/// </summary>
    internal enum SnapZone
{
    /// <summary>
    /// The first four are window states rather than screen areas.
    /// </summary>
    Unsnapped,
    Minimized,
    Maximized,
    VerticallyMaximized,

    LeftEdge, RightEdge, TopEdge, BottomEdge,
    TopLeft, TopRight, BottomLeft, BottomRight,
    /// <summary>
    /// Thirds of the screen width.
    /// </summary>
    LeftEdgeThird, RightEdgeThird, CenterColumnThird
}
