namespace Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;

/// <summary>Displacement vector in the MirroredRegion soup. The difference of two MirroredRegionPoints.</summary>
public readonly record struct MirroredRegionOffset(double Right, double Down);
