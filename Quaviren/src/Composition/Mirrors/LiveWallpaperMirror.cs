/*
 * Mirrors the part of the shell's desktop window that covers one monitor as a live DWM shared
 * thumbnail visual, hosted by a cloaked helper window. The constructor creates the container
 * visual first, then the host window, then the thumbnail visual. Show and Clear add or remove that
 * visual as the container's child, and a flag makes repeated calls do nothing. Dispose unregisters
 * the thumbnail before it releases the visual, the host window and the container.
 */
using Quaviren.Geometry.VanaraEX.PInvokeEX;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Foundation;
using Quaviren.UndocumentedDependencies.Dwm;
using Quaviren.Windowing;
using VorticeEX.DirectCompositionEX;
using Vanara.PInvoke;
using Vortice.DirectComposition;
using static Vanara.PInvoke.DwmApi;

namespace Quaviren.Composition.Mirrors;

internal sealed class LiveWallpaperMirror : IDisposable
{
    private readonly IDCompositionVisual _container;
    private readonly MirrorHostWindow _host;
    private readonly IDCompositionVisual _liveVisual;
    private readonly DwmSharedVisualHandle _thumbnail;
    private bool _shown;

    public IDCompositionVisual Visual => _container;

    public LiveWallpaperMirror(CompositionDevice compositionDevice, Window shellDesktopWindow, Geometry.VirtualScreenSpace.Monitor monitor)
    {
        _container = compositionDevice.CreateVisual();
        _host = new MirrorHostWindowClass().CreateCloaked();
        (_liveVisual, _thumbnail) = Native.Create(_host.Handle, shellDesktopWindow.Handle, monitor, compositionDevice);
    }

    public void Show()
    {
        if (_shown)
        {
            return;
        }

        // Added at the bottom, so any other child of the container draws above the wallpaper.
        _container.AddBottomVisual(_liveVisual);
        _shown = true;
    }

    public void Clear()
    {
        if (!_shown)
        {
            return;
        }

        _container.RemoveVisual(_liveVisual);
        _shown = false;
    }

    public void Dispose()
    {
        DwmUnregisterThumbnail(new HTHUMBNAIL(_thumbnail.Value));
        _liveVisual.Dispose();
        _host.Dispose();
        _container.Dispose();
    }

    [AntiCorruptionLayer]
    private static class Native
    {
        public static (IDCompositionVisual Visual, DwmSharedVisualHandle Thumbnail) Create(
            HWND host,
            HWND source,
            Geometry.VirtualScreenSpace.Monitor monitor,
            CompositionDevice compositionDevice)
        {
            // The shell window's screen rect turns monitor bounds into offsets within that window.
            // For example, a monitor at left 1920 under a shell window at left 0 gives a source
            // left of 1920.
            User32.GetWindowRect(source, out var shellBounds);
            // The destination is the monitor's size placed at 0,0, so the mirror draws at
            // one-to-one scale from the container's origin. The flags select which of these fields
            // DWM applies.
            var properties = new DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = DWM_TNP.DWM_TNP_RECTDESTINATION | DWM_TNP.DWM_TNP_RECTSOURCE | DWM_TNP.DWM_TNP_VISIBLE | DWM_TNP.DWM_TNP_OPACITY,
                rcDestination = new RECT(0, 0, (int)monitor.Bounds.Width, (int)monitor.Bounds.Height),
                // Aim the source region at this monitor.
                rcSource = new RECT(
                    (int)(monitor.Bounds.Left - shellBounds.left),
                    (int)(monitor.Bounds.Top - shellBounds.top),
                    (int)(monitor.Bounds.Right - shellBounds.left),
                    (int)(monitor.Bounds.Bottom - shellBounds.top)),

                fVisible = true,
                opacity = 255,
            };

            nint visual = default, thumbnail = default;
            // Fills both out values with a visual pointer and a thumbnail handle, and a failing
            // result throws.
            DwmUndocumented.DwmpCreateSharedThumbnailVisual(
                host,
                source,
                0,
                ref properties,
                compositionDevice.NativePointer,
                ref visual,
                ref thumbnail)
                .ThrowIfFailed();

            // The handle is kept so that Dispose can pass it to DwmUnregisterThumbnail.
            return (new IDCompositionVisual(visual), new DwmSharedVisualHandle(thumbnail));
        }
    }
}
