namespace Quaviren.Composition.Mirrors.Windows.DropShadows;

/// <summary>
/// The eight patches a measured drop shadow is split into: four corners and four edges
/// </summary>
internal enum WindowDropShadowPatch
{
    /// <summary>
    /// Corners first, then edges.
    /// </summary>
    CornerTopLeft,
    CornerTopRight,
    CornerBottomLeft,
    CornerBottomRight,
    EdgeTop,
    EdgeBottom,
    EdgeLeft,
    EdgeRight,
}
