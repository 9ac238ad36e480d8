namespace Quaviren.Geometry.IDCompositionVisualSpace;

/// <summary>
/// Represents a displacement of a DWM visual along the X or Y axis in IDCompositionVisual space.
/// </summary>
/// <param name="DeltaX">The horizontal offset in visual space units.</param>
/// <param name="DeltaY">The vertical offset in visual space units.</param>
public readonly record struct VisualOffset(float DeltaX, float DeltaY);
