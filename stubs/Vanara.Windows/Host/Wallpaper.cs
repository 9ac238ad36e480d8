// Stand-in for the shell's desktop wallpaper settings (what IDesktopWallpaper reads and writes):
// per-monitor picture paths, the fit, the background colour and whether the picture is shown. Each change
// made through IDesktopWallpaper is broadcast as Windows does: WM_SETTINGCHANGE (SPI_SETDESKWALLPAPER) for
// the picture, its fit and its visibility, WM_SYSCOLORCHANGE for the colour.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

public sealed partial class DesktopHost
{
    private COLORREF _background;
    private bool _wallpaperEnabled = true;
    private Shell32.DESKTOP_WALLPAPER_POSITION _wallpaperPosition = Shell32.DESKTOP_WALLPAPER_POSITION.DWPOS_FILL;
    private const nint SpiSetDeskWallpaper = 0x0014;

    /// <summary>Sets the picture of one monitor (by device path) or, with a null id, of every monitor; false for an unknown monitor.</summary>
    internal bool SetWallpaperLocked(string? monitorId, string path)
    {
        if (monitorId is null)
        {
            foreach (var monitor in _monitors) monitor.Wallpaper = path;
            DesktopLog.Write($"wallpaper changed: all monitors -> {path}");
            return true;
        }
        var index = _monitors.FindIndex(it => it.DevicePath == monitorId);
        if (index < 0) return false;
        _monitors[index].Wallpaper = path;
        DesktopLog.Write($"wallpaper changed: monitor {index + 1} -> {path}");
        return true;
    }

    internal bool SetWallpaper(string? monitorId, string path)
    {
        bool changed;
        lock (Sync) changed = SetWallpaperLocked(monitorId, path);
        if (changed) Broadcast(Wm.SettingChange, SpiSetDeskWallpaper, 0);
        return changed;
    }

    /// <summary>A monitor's picture; with a null id the picture all monitors share, or "" when they differ.</summary>
    internal string? GetWallpaper(string? monitorId)
    {
        lock (Sync)
        {
            if (monitorId is null)
            {
                var first = _monitors[0].Wallpaper;
                return _monitors.All(it => it.Wallpaper == first) ? first : "";
            }
            return _monitors.FirstOrDefault(it => it.DevicePath == monitorId)?.Wallpaper;
        }
    }

    internal string? MonitorDevicePath(uint index)
    {
        lock (Sync) return index < _monitors.Count ? _monitors[(int)index].DevicePath : null;
    }

    internal uint MonitorCount()
    {
        lock (Sync) return (uint)_monitors.Count;
    }

    internal COLORREF BackgroundColour
    {
        get
        {
            lock (Sync) return _background;
        }
        set
        {
            lock (Sync)
            {
                _background = value;
                DesktopLog.Write($"desktop background colour changed: #{value.R:X2}{value.G:X2}{value.B:X2}");
            }
            Broadcast(Wm.SysColorChange, 0, 0);
        }
    }

    internal Shell32.DESKTOP_WALLPAPER_POSITION WallpaperPosition
    {
        get
        {
            lock (Sync) return _wallpaperPosition;
        }
        set
        {
            lock (Sync)
            {
                _wallpaperPosition = value;
                DesktopLog.Write($"wallpaper position changed: {value.ToString().Replace("DWPOS_", "").ToLowerInvariant()}");
            }
            Broadcast(Wm.SettingChange, SpiSetDeskWallpaper, 0);
        }
    }

    internal void EnableWallpaper(bool enable)
    {
        lock (Sync)
        {
            if (_wallpaperEnabled == enable) return;
            _wallpaperEnabled = enable;
            DesktopLog.Write(enable ? "wallpaper shown" : "wallpaper hidden: solid background colour");
        }
        Broadcast(Wm.SettingChange, SpiSetDeskWallpaper, 0);
    }
}
