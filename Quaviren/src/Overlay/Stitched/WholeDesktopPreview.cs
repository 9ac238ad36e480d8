/*
 * A desktop preview that mirrors a given screen region across all of the desktop's monitors,
 * labelled with the desktop's caption and drawn with the given corner radius. The stitched grid
 * passes the whole virtual screen bounds as that region.
 */
using Quaviren.Composition;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops;
using Quaviren.Overlay.Composition;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Stitched;

internal sealed class WholeDesktopPreview : DesktopMonitorListPreview
{
    public WholeDesktopPreview(
        DesktopMonitorMirrorCache cache,
        Desktop desktop,
        ScreenRect mirroredRegion,
        double cornerRadius,
        CompositionContentFactory contentFactory,
        CompositionDevice compositionDevice,
        WindowRegistry windowRegistry) : base(
        new DesktopMonitorListPreviewVisual(
            cache,
            mirroredRegion,
            desktop.Monitors,
            cornerRadius,
            desktop.Label.Caption,
            contentFactory,
            compositionDevice,
            windowRegistry),
        desktop,
        mirroredRegion)
    {
    }
}
