namespace Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;

/// <summary>
/// In the MirroredRegion soup — the per-monitor mirror's "world" coordinate system before per-MirroredRegion scaling, content-filling, and projection into the selector UI.
/// The same DPI-aware Cartesian Core VirtualScreen space as ScreenPoint, but with the MirroredRegion's top-left as the origin.
/// Origin is (0, 0); over the mirrored rect the space is [0, W] × [0, H] in DPI-aware screen pixels.
/// The space admits negative points (points outside the mirrored rect to its left or above it).
/// Same axis orientation as OverlaySpace and WindowSpace — Right+ / Down+ / Left- / Up-.
/// </summary>
public readonly record struct MirroredRegionPoint(double Right, double Down);
