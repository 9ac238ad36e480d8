/*
 * Builds a new OverlayWindow on each Create call, pairing the given controller with the virtual
 * screen, composition device and NonManagedQuavirenWindows the factory was constructed with.
 */
using Quaviren.Core.Windows.Owned;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay;

internal class OverlayWindowFactory(
    VirtualScreen virtualScreen,
    CompositionDevice compositionDevice,
    NonManagedQuavirenWindows nonManagedQuavirenWindows) : IOverlayWindowFactory
{
    private readonly VirtualScreen _virtualScreen = virtualScreen;
    private readonly CompositionDevice _compositionDevice = compositionDevice;
    private readonly NonManagedQuavirenWindows _nonManagedQuavirenWindows = nonManagedQuavirenWindows;

    public IOverlayWindow Create(OverlayController controller)
    {
        return new OverlayWindow(
            controller,
            _virtualScreen,
            _compositionDevice,
            _nonManagedQuavirenWindows);
    }
}
