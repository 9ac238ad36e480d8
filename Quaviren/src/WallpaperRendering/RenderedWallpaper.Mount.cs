using Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;

namespace Quaviren.WallpaperRendering;

internal sealed partial class RenderedWallpaper
{
    /// <summary>
    /// Builds the host and its scene, shows the latest background in it, and asks the shell to take
    /// the host in as the desktop's wallpaper. A desktop the takeover cannot mount into leaves no
    /// host behind, and Windows' own wallpaper stays.
    /// </summary>
    private void Mount()
    {
        if (_disposed || _mount is not null) return;

        _host ??= _hostWindows.CreateOffScreen(_screen.Bounds);
        _scene ??= new WallpaperScene(_contentFactory, _compositionDevice, _host);
        // Painted before mounting, so the host never shows up empty behind the icons.
        _scene.Show(_background, _screen);

        switch (_takeover.TryMount(_host.Handle.Hwnd, diagnostic => Log.Debug(diagnostic)))
        {
            case WallpaperMountAttempt.Mounted mounted:
                _mount = mounted.Mount;
                // Raised when the window the host was parented under goes away; the remount runs
                // on the UI thread, where everything here lives.
                _mount.Detached += () => _uiThread.Post(ReestablishAfterShellRestart);
                Log.Info("Rendered wallpaper mounted behind the desktop icons.");
                break;

            case WallpaperMountAttempt.UnsupportedDesktop unsupported:
                Log.Info($"The rendered wallpaper could not be mounted ({unsupported.Reason}); Windows' own wallpaper remains.");
                TearDownHost();
                break;
        }
    }
}
