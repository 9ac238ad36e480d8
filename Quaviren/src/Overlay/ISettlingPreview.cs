using Quaviren.Geometry.CoordinateSystems.OverlaySpace;

namespace Quaviren.Overlay;

/// <summary>
/// A preview whose dropped windows are settling into place: the drop settle covers its bounds, clears
/// the drag offset, and hands the riding windows back to the preview's own mirror when it lands.
/// </summary>
public interface ISettlingPreview
{
    OverlayRect Bounds { get; }

    /// <summary>Clears the drag offset of the windows shown in the preview.</summary>
    void DropSettleOffset();

    /// <summary>Ends the ride and shows the desktop's windows in the preview's mirror again.</summary>
    void EndRideIntoMirror();
}
