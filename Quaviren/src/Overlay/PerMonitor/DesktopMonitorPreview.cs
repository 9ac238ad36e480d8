/*
 * A desktop preview limited to one monitor. It mirrors only that monitor's bounds for the given
 * desktop, using a single desktop-monitor pair, the desktop's label caption and the given corner
 * radius. It then hands the same desktop and bounds to the list-preview base.
 */
using Quaviren.Composition;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops;
using Quaviren.Overlay.Composition;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.PerMonitor;

internal sealed class DesktopMonitorPreview : DesktopMonitorListPreview
{
    public DesktopMonitorPreview(
        DesktopMonitorMirrorCache cache,
        Desktop desktop,
        Monitor monitor,
        double cornerRadius,
        CompositionContentFactory contentFactory,
        CompositionDevice compositionDevice,
        WindowRegistry windowRegistry) : base(
        new DesktopMonitorListPreviewVisual(
            cache,
            monitor.Bounds,
            [new DesktopMonitor(desktop, monitor)],
            cornerRadius,
            desktop.Label.Caption,
            contentFactory,
            compositionDevice,
            windowRegistry),
        desktop,
        monitor.Bounds)
    {
    }
}
