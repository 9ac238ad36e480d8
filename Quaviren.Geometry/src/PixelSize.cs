namespace Quaviren.Geometry;

/// <summary>
/// The size of a bitmap in whole pixels.
/// </summary>
public readonly record struct PixelSize(int Width, int Height);
