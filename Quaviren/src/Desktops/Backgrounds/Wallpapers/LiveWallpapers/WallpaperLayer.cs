using System;
using System.Collections.Generic;
using System.Linq;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Vanara.PInvoke;

namespace Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;

/// <summary>
/// The desktop's background layer: reads who paints on it (<see cref="Read"/>), and raises
/// <see cref="ForeignPainterChanged"/> on the UI thread when a foreign wallpaper painter appears or
/// disappears, checked once a second for as long as the layer lives.
/// </summary>
[AntiCorruptionLayer]
public sealed class WallpaperLayer : IDisposable
{
    /// <summary>
    /// 90000 px² is, for example, a 300x300 window; anything smaller is not treated as a wallpaper
    /// painter.
    /// </summary>
    const long MinimumRenderWindowArea = 90000;

    private readonly WindowRegistry _registry;
    private readonly IWindowSystem _windowSystem;
    private readonly IUiThreadTimer _heartbeat;
    private bool _foreignPainterPresent;

    public event Action? ForeignPainterChanged;

    public WallpaperLayer (WindowRegistry registry, IWindowSystem windowSystem, IUiThread uiThread)
    {
        _registry = registry;
        _windowSystem = windowSystem;
        // Seeded before the timer starts, so the first tick raises the event only on a real change,
        // not at startup.
        _foreignPainterPresent = Read().HasForeignPainter;
        _heartbeat = uiThread.NewTimer(NotifyIfForeignPainterPresenceChanged);
        _heartbeat.Start(TimeSpan.FromSeconds(1));
    }

    public WallpaperLayerReading Read ()
    {
        // Without the shell's desktop window there is nothing to inspect, so the shared result
        // reports no painters.
        var shellDesktopWindowHandle = _windowSystem.FindWindow("Progman");
        if (shellDesktopWindowHandle == HWND.NULL)
            return WallpaperLayerReading.NoPainters;

        var shellDesktopWindow = _registry.Of(shellDesktopWindowHandle);
        var seen               = new HashSet<RegistryWindow>();
        var painters           = new List<RegistryWindow>();

        void consider (RegistryWindow window)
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

        void considerChildrenOf (RegistryWindow root)
        {
            foreach (var child in _windowSystem.EnumerateChildWindows(root.Handle.Hwnd)) consider(_registry.Of(child));
        }

        considerChildrenOf(shellDesktopWindow);

        // Painters may also sit under top-level WorkerW windows rather than under the desktop
        // window itself.
        foreach (var topLevel in _windowSystem.EnumerateTopLevelWindows())
        {
            var window = _registry.Of(topLevel);
            if (window.ClassName == "WorkerW")
                considerChildrenOf(window);
        }

        // A foreign painter hides the third-party wallpaper from display while this process also
        // paints, so both flags are computed from the same painter list.
        return new WallpaperLayerReading(
            shellDesktopWindow,
            hasForeignPainter: painters.Any(it => !it.IsInThisProcess),
            weArePainting: painters.Any(it => it.IsInThisProcess));
    }

    private void NotifyIfForeignPainterPresenceChanged()
    {
        bool present = Read().HasForeignPainter;
        // The event fires only on a transition, never on every tick.
        if (present == _foreignPainterPresent)
        {
            return;
        }

        _foreignPainterPresent = present;
        ForeignPainterChanged?.Invoke();
    }

    public void Dispose() => _heartbeat.Stop();

    // Renders only cover a real share of the desktop; transparent WorkerWs and tiny overlay widget canvases do not.
    internal static bool IsWindowBig (RegistryWindow window)
        => window.Bounds.Width * window.Bounds.Height >= MinimumRenderWindowArea;
}
