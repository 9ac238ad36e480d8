/*
 * Creates snap-zone overlays for a snap map. Every overlay it creates gets the same
 * NonManagedQuavirenWindows instance that was passed to the constructor.
 */
namespace Quaviren.WindowManagement.Snapping;

using Quaviren.Core.Windows.Owned;

internal class SnapZoneOverlayFactory : ISnapZoneOverlayFactory
{
    private readonly NonManagedQuavirenWindows _nonManagedQuavirenWindows;
    public SnapZoneOverlayFactory(NonManagedQuavirenWindows nonManagedQuavirenWindows)
    {
        _nonManagedQuavirenWindows = nonManagedQuavirenWindows;
    }
    public ISnapZoneOverlay Create(SnapMap map) => new SnapZoneOverlay(map, _nonManagedQuavirenWindows);
}
