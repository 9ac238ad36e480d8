/*
 * Converts between screen coordinates and coordinates relative to a mirrored region's top-left
 * corner by subtracting or adding its Left and Top.
 */
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;

public static class MirroredRegionConversions
{
    /// <summary>
    /// Screen (150, 90) with region Left 100, Top 50 gives (50, 40).
    /// </summary>
    public static MirroredRegionPoint ToMirroredRegionPoint(this ScreenPoint @this, ScreenRect mirroredRegion) =>
        new(@this.Right - mirroredRegion.Left, @this.Down - mirroredRegion.Top);

    /// <summary>
    /// Inverse of the conversion above.
    /// </summary>
    public static ScreenPoint ToScreenPoint(this MirroredRegionPoint @this, ScreenRect mirroredRegion) =>
        new(mirroredRegion.Left + @this.Right, mirroredRegion.Top + @this.Down);

    /// <summary>
    /// Offsets are differences, so they need no region origin.
    /// </summary>
    public static MirroredRegionOffset ToMirroredRegionOffset(this ScreenOffset @this) =>
        new(@this.Right, @this.Down);
}
