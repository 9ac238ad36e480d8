// Stand-in for Vanara.PInvoke.Shell32 (shell32.dll / the shell's COM objects) as the tree calls it:
// IDesktopWallpaper and IVirtualDesktopManager over the in-memory desktop, and the user notification state.
using System.Runtime.InteropServices;
using Vanara.Windows.Host;

namespace Vanara.PInvoke;

public static partial class Shell32
{
    public enum DESKTOP_WALLPAPER_POSITION
    {
        DWPOS_CENTER = 0,
        DWPOS_TILE = 1,
        DWPOS_STRETCH = 2,
        DWPOS_FIT = 3,
        DWPOS_FILL = 4,
        DWPOS_SPAN = 5,
    }

    /// <summary>The shell's desktop wallpaper settings. Failures throw <see cref="COMException"/>, as the COM wrapper does.</summary>
    [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    public interface IDesktopWallpaper
    {
        /// <summary>Sets one monitor's picture (by device path), or every monitor's with a null id.</summary>
        void SetWallpaper(string? monitorID, string wallpaper);

        /// <summary>One monitor's picture, or with a null id the picture all monitors share ("" when they differ).</summary>
        void GetWallpaper(string? monitorID, out string wallpaper);

        void GetMonitorDevicePathAt(uint monitorIndex, out string monitorID);

        uint GetMonitorDevicePathCount();

        void SetBackgroundColor(COLORREF color);

        COLORREF GetBackgroundColor();

        void SetPosition(DESKTOP_WALLPAPER_POSITION position);

        DESKTOP_WALLPAPER_POSITION GetPosition();

        /// <summary>Shows the picture (true) or only the background colour (false).</summary>
        void Enable(bool enable);
    }

    /// <summary>The DesktopWallpaper coclass: create it and cast to <see cref="IDesktopWallpaper"/>.</summary>
    [Guid("C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD")]
    public class DesktopWallpaper : IDesktopWallpaper
    {
        private static DesktopHost Host => DesktopHost.Current;

        public void SetWallpaper(string? monitorID, string wallpaper)
        {
            if (!Host.SetWallpaper(monitorID, wallpaper)) throw new COMException("No monitor has that device path.", HRESULT.E_INVALIDARG);
        }

        public void GetWallpaper(string? monitorID, out string wallpaper) =>
            wallpaper = Host.GetWallpaper(monitorID) ?? throw new COMException("No monitor has that device path.", HRESULT.E_INVALIDARG);

        public void GetMonitorDevicePathAt(uint monitorIndex, out string monitorID) =>
            monitorID = Host.MonitorDevicePath(monitorIndex) ?? throw new COMException("No monitor has that index.", HRESULT.E_INVALIDARG);

        public uint GetMonitorDevicePathCount() => Host.MonitorCount();

        public void SetBackgroundColor(COLORREF color) => Host.BackgroundColour = color;

        public COLORREF GetBackgroundColor() => Host.BackgroundColour;

        public void SetPosition(DESKTOP_WALLPAPER_POSITION position) => Host.WallpaperPosition = position;

        public DESKTOP_WALLPAPER_POSITION GetPosition() => Host.WallpaperPosition;

        public void Enable(bool enable) => Host.EnableWallpaper(enable);
    }

    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    public interface IVirtualDesktopManager
    {
        /// <summary>The virtual desktop a top-level window is on (<see cref="Guid.Empty"/> for windows shown on every desktop).</summary>
        Guid GetWindowDesktopId(HWND topLevelWindow);
    }

    /// <summary>The VirtualDesktopManager coclass: create it and cast to <see cref="IVirtualDesktopManager"/>.</summary>
    [Guid("aa509086-5ca9-4c25-8f95-589d3c07b48a")]
    public class VirtualDesktopManager : IVirtualDesktopManager
    {
        public Guid GetWindowDesktopId(HWND topLevelWindow)
        {
            var host = DesktopHost.Current;
            lock (host.Sync)
            {
                var window = host.Find(topLevelWindow);
                if (window is null) throw new COMException("Element not found.", HRESULT.TYPE_E_ELEMENTNOTFOUND);
                return host.DesktopOfLocked(window);
            }
        }
    }

    public enum QUERY_USER_NOTIFICATION_STATE
    {
        QUNS_BUSY = 2,
        QUNS_RUNNING_D3D_FULL_SCREEN = 3,
        QUNS_PRESENTATION_MODE = 4,
        QUNS_ACCEPTS_NOTIFICATIONS = 5,
    }

    /// <summary>QUNS_BUSY while the foreground window is an app covering its whole monitor (full screen), else QUNS_ACCEPTS_NOTIFICATIONS.</summary>
    public static HRESULT SHQueryUserNotificationState(out QUERY_USER_NOTIFICATION_STATE pquns)
    {
        pquns = DesktopHost.Current.ForegroundIsFullScreen()
            ? QUERY_USER_NOTIFICATION_STATE.QUNS_BUSY
            : QUERY_USER_NOTIFICATION_STATE.QUNS_ACCEPTS_NOTIFICATIONS;
        return HRESULT.S_OK;
    }
}
