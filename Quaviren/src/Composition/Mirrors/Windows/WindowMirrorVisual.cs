/*
 * Owns one DWM-shared thumbnail visual: disposing it unregisters the thumbnail with DWM and then
 * releases the composition visual.
 */
using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;
using Vortice.DirectComposition;

namespace Quaviren.Composition.Mirrors.Windows;

[AntiCorruptionLayer]
internal class WindowMirrorVisual(
    IDCompositionVisual visual,
    DwmSharedVisualHandle thumbnail) : IWindowMirrorVisual
{
    public IDCompositionVisual Visual { get; } = visual;

    public void Dispose()
    {
        DwmApi.DwmUnregisterThumbnail(new HTHUMBNAIL(thumbnail.Value));
        Visual.Dispose();
    }
}
