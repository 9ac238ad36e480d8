namespace Quaviren.Geometry.CoordinateSystems.PreviewSpace;

/// <summary>
/// A position in a preview's content area, from its top-left corner, at the preview's scale.
/// </summary>
public readonly record struct PreviewPoint(double Right, double Down);
