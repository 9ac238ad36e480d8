/*
 * Two overlay worlds can be chosen: stitched or per monitor.
 */
namespace Quaviren.Overlay;

internal enum OverlayWorld
{
    Stitched,
    PerMonitor,
}
