using System;
using System.Collections.Generic;
using System.Linq;
using Quaviren.Foundation;
using Quaviren.Windowing;
using Vanara.PInvoke;

namespace Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;

[AntiCorruptionLayer]
public sealed class WallpaperLayer
{
    static readonly WallpaperLayer NoPainters = new WallpaperLayer();

    /// <summary>
    /// 90000 px² is, for example, a 300x300 window; anything smaller is not treated as a wallpaper
    /// painter.
    /// </summary>
    const long MinimumRenderWindowArea = 90000;

    WallpaperLayer (Window shellDesktopWindow, bool hasForeignPainter, bool weArePainting)
    {
        HasForeignPainter            = hasForeignPainter;
        ForeignWallpaperOnDisplay = hasForeignPainter && !weArePainting
            ? new ThirdPartyLiveWallpaper(shellDesktopWindow)
            : null;
    }

    WallpaperLayer ()
    {
        HasForeignPainter            = false;
        ForeignWallpaperOnDisplay = null;
    }

    public bool HasForeignPainter { get; }

    // Set only when another process paints the desktop background and this one does not.
    public ThirdPartyLiveWallpaper? ForeignWallpaperOnDisplay { get; }

    public static WallpaperLayer Current ()
    {
        // Without the shell's desktop window there is nothing to inspect, so the shared result
        // reports no painters.
        var shellDesktopWindowHandle = User32.FindWindow("Progman", null);
        if (shellDesktopWindowHandle == HWND.NULL)
            return NoPainters;

        var shellDesktopWindow = new Window(shellDesktopWindowHandle);
        var seen               = new HashSet<Window>();
        var painters           = new List<Window>();

        void consider (Window window)
        {
            // A window can be reached both as a child of the desktop window and of a WorkerW; the
            // set keeps it from being judged twice.
            if (!seen.Add(window)) return;
            // Windows owned by the shell's own process are its normal desktop layers, not a live
            // wallpaper.
            if (window.IsInSameProcessAs(shellDesktopWindow)) return;
            if (!window.IsVisible) return;
            if (IsWindowBig(window)) painters.Add(window);
        }

        void considerChildrenOf (Window root)
            => User32.EnumChildWindows(root.Handle, (childHandle, _) => { consider(new Window(childHandle)); return true; }, IntPtr.Zero);

        considerChildrenOf(shellDesktopWindow);

        // Painters may also sit under top-level WorkerW windows rather than under the desktop
        // window itself.
        User32.EnumWindows(
            (topLevel, _) =>
            {
                var window = new Window(topLevel);
                if (window.ClassName == "WorkerW")
                    considerChildrenOf(window);
                return true;
            },
            IntPtr.Zero);

        // A foreign painter hides the third-party wallpaper from display while this process also
        // paints, so both flags are computed from the same painter list.
        return new WallpaperLayer(
            shellDesktopWindow,
            hasForeignPainter: painters.Any(it => !it.IsInThisProcess),
            weArePainting: painters.Any(it => it.IsInThisProcess));
    }

    // Renders only cover a real share of the desktop; transparent WorkerWs and tiny overlay widget canvases do not.
    internal static bool IsWindowBig (Window window)
        => window.Bounds.Width * window.Bounds.Height >= MinimumRenderWindowArea;
}
