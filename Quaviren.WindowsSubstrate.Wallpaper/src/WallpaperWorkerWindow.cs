using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

/// <summary>
/// The <c>WorkerW</c> that Progman creates for wallpaper drawing. On classic
/// desktops it is a top-level window following the one that holds the icon view;
/// on Windows 11 24H2+ it is a child of Progman, and Progman itself is the host
/// (see <see cref="RaisedDesktopWallpaperLayout"/>).
/// </summary>
internal sealed class WallpaperWorkerWindow : DesktopWindow
{
    private WallpaperWorkerWindow(Vanara.PInvoke.HWND handle) : base(handle) { }

    /// <summary>
    /// The classic layout's <c>WorkerW</c>: the next top-level <c>WorkerW</c> after the
    /// top-level window that contains <c>SHELLDLL_DefView</c>.
    /// </summary>
    public static WallpaperWorkerWindow? BehindIcons()
    {
        Vanara.PInvoke.HWND found = Vanara.PInvoke.HWND.NULL;

        // The lambda captures found; the enumeration result is discarded because stopping early
        // returns false too.
        _ = EnumWindows((Vanara.PInvoke.HWND topLevel, IntPtr _) =>
        {
            if (FindWindowEx(topLevel, Vanara.PInvoke.HWND.NULL, "SHELLDLL_DefView", null) == Vanara.PInvoke.HWND.NULL)
                return true; // keep enumerating; this top-level window has no icon view in it

            // Searches top-level windows after topLevel in Z-order, so it finds the WorkerW that
            // follows the icon host.
            found = FindWindowEx(Vanara.PInvoke.HWND.NULL, topLevel, "WorkerW", null);
            return false; // stop; whether or not `found` is valid is decided below, not in this callback
        }, IntPtr.Zero);

        return found == Vanara.PInvoke.HWND.NULL ? null : new WallpaperWorkerWindow(found);
    }

    /// <summary>
    /// The raised-desktop layout's <c>WorkerW</c>, a direct child of Progman, or null when there is none.
    /// </summary>
    public static WallpaperWorkerWindow? UnderProgman(ProgramManagerWindow desktop)
    {
        // Returns the first WorkerW child only; on a classic desktop Progman has none and the
        // result is null.
        var handle = FindWindowEx(desktop.Handle, Vanara.PInvoke.HWND.NULL, "WorkerW", null);
        return handle == Vanara.PInvoke.HWND.NULL ? null : new WallpaperWorkerWindow(handle);
    }
}
