/*
 * Creates thumbnail visuals of a source window on the given composition device through
 * DwmUndocumented.DwmpCreateSharedThumbnailVisual, hosted by a mirror host window. Both public
 * methods reduce to a crop rectangle relative to the source's window bounds. Create then draws
 * that crop at full opacity and at one-to-one scale from the destination origin.
 */
using Quaviren.Composition.Mirrors.HostWindows;
using Quaviren.Foundation.Infrastructure;
using Quaviren.UndocumentedDependencies.Dwm;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Composition.Mirrors.Windows;

[AntiCorruptionLayer]
internal class WindowMirrorVisualFactory(CompositionDevice compositionDevice) : IWindowMirrorVisualFactory
{
    public IWindowMirrorVisual OfVisibleFrame(MirrorHostWindow host, WindowHandle source,
        ScreenRect bounds, ScreenRect frame)
        => Create(host, source, CropToVisibleFrame(bounds, frame));

    public IWindowMirrorVisual OfScreenRegion(MirrorHostWindow host, WindowHandle source, ScreenRect readFrom)
    {
        var bounds = source.Bounds;
        // The crop is readFrom taken relative to the source's bounds, which are read from the
        // handle at call time.
        var sourceCrop = new RECT(
            (int)(readFrom.Left - bounds.Left), (int)(readFrom.Top - bounds.Top),
            (int)(readFrom.Right - bounds.Left), (int)(readFrom.Bottom - bounds.Top));
        return Create(host, source, sourceCrop);
    }

    /// <summary>
    /// Example: bounds starting at (100,100) with a frame from (108,100) to (892,692) give RECT(8,
    /// 0, 792, 592).
    /// </summary>
    private static RECT CropToVisibleFrame(ScreenRect bounds, ScreenRect frame)
        => new((int)(frame.Left - bounds.Left), (int)(frame.Top - bounds.Top),
            (int)(frame.Right - bounds.Left), (int)(frame.Bottom - bounds.Top));

    private WindowMirrorVisual Create(MirrorHostWindow host, WindowHandle source, RECT sourceCrop)
    {
        var properties = new DwmApi.DWM_THUMBNAIL_PROPERTIES
        {
            dwFlags = DwmApi.DWM_TNP.DWM_TNP_RECTDESTINATION | DwmApi.DWM_TNP.DWM_TNP_RECTSOURCE |
                      DwmApi.DWM_TNP.DWM_TNP_VISIBLE | DwmApi.DWM_TNP.DWM_TNP_OPACITY,
            rcDestination = new RECT(0, 0, sourceCrop.Width, sourceCrop.Height),
            rcSource = sourceCrop,
            fVisible = true,
            opacity = 255,
        };

        nint compositionVisual = 0, dwmShared = 0;
        // A failing HRESULT throws before any wrapper is built; on success, the returned
        // WindowMirrorVisual owns both out values.
        DwmUndocumented.DwmpCreateSharedThumbnailVisual(host.Handle, source, 0, ref properties,
            compositionDevice.NativePointer, ref compositionVisual, ref dwmShared).ThrowIfFailed();

        return new WindowMirrorVisual(
            new IDCompositionVisual(compositionVisual),
            new DwmSharedVisualHandle(dwmShared));
    }
}
