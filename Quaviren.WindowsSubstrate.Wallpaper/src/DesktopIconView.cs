namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

/// <summary>
/// Wraps the <c>SHELLDLL_DefView</c> window — the shell item view that owns the
/// standard desktop icon layout. In the raised desktop layout this window lives
/// <em>directly</em> under Progman, so our content is placed just beneath that view
/// in Z-order. The classic layout has no such anchor; it uses a dedicated
/// WorkerW instead (see <c>WallpaperWorkerWindow</c>).
/// </summary>
internal sealed class DesktopIconView : DesktopWindow
{
    private DesktopIconView(Vanara.PInvoke.HWND handle) : base(handle) { }

    /// <summary>The icon view directly under Progman, or null when there is none.</summary>
    public static DesktopIconView? UnderProgman(ProgramManagerWindow desktop)
    {
        // Searches only Progman's direct children, so on a classic desktop, where the view sits
        // inside a WorkerW, this returns null.
        var handle = Vanara.PInvoke.User32.FindWindowEx(desktop.Handle, Vanara.PInvoke.HWND.NULL, "SHELLDLL_DefView", null);
        return handle == Vanara.PInvoke.HWND.NULL ? null : new DesktopIconView(handle);
    }
}
