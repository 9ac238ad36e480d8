/*
 * Virtual desktop control: lists desktops in order, finds a desktop's index and the current
 * desktop, and reads observations and wallpaper paths. It also switches, renames, creates and
 * removes desktops, moves windows between them and sets wallpapers. Implementations are
 * disposable.
 */
using System.Collections.Generic;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

public interface IVirtualDesktops : IDisposable
{
    IReadOnlyList<DesktopId> OrderedDesktopIds();

    int IndexOf(DesktopId desktop);

    DesktopId CurrentDesktopId();

    IReadOnlyList<ObservedDesktop> ObserveDesktops();

    string WallpaperPath(DesktopId desktop);

    void Switch(DesktopId desktop);

    void Move(HWND window, DesktopId desktop);

    /// <summary>
    /// Batch form of Move, sending several windows to one desktop.
    /// </summary>
    void Move(IEnumerable<HWND> windows, DesktopId desktop);

    void Rename(DesktopId desktop, string name);

    void SetWallpaperOnAllDesktops(string path);

    void SetWallpaper(DesktopId desktop, string picturePath);

    void Create();

    void Remove(DesktopId desktop);
}
