using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

/// <summary>
/// The desktop host window ("Progman"). It accepts the undocumented message
/// <c>0x052C</c> that makes Explorer spawn the wallpaper-renderer <c>WorkerW</c>.
/// </summary>
internal sealed class ProgramManagerWindow : DesktopWindow
{
    /// <summary>The undocumented message that makes Explorer spawn a WorkerW; see <see cref="RequestWallpaperWorkerCreation"/> for the send sequence.</summary>
    private const uint SpawnWallpaperWorkerMessage = 1324;

    private ProgramManagerWindow(Vanara.PInvoke.HWND handle) : base(handle) { }

    public static ProgramManagerWindow Current() =>
        new(FindWindow("Progman", null));

    public bool Found => Handle != Vanara.PInvoke.HWND.NULL;

    /// <summary>True on Windows 11 24H2 and later, where the desktop icon host lives directly under Progman instead of an isolated worker window.</summary>
    public bool IsRaised => HasExtendedStyle(WindowStylesEx.WS_EX_NOREDIRECTIONBITMAP);

    /// <summary>
    /// Sends the spawn message three times — (0x0D, 0), (0x0D, 1) and (0, 0) — each
    /// as a synchronous send with a 1000 ms timeout, so a hung Explorer can't stall us.
    /// </summary>
    public void RequestWallpaperWorkerCreation()
    {
        // The send result is ignored; a timeout or failure only means the later WorkerW lookup may
        // come back null.
        static void Poke(ProgramManagerWindow target, int wParam, int lParam)
        {
            IntPtr result = IntPtr.Zero;
            // SMTO_NORMAL with a 1000 ms timeout bounds each send, so three sends wait at most
            // about three seconds in total.
            SendMessageTimeout(target.Handle, SpawnWallpaperWorkerMessage, wParam, lParam, SMTO.SMTO_NORMAL, 1000, ref result);
        }

        Poke(this, 0x0D, 0);
        Poke(this, 0x0D, 1);
        Poke(this, 0, 0);
    }

    /// <summary>
    /// Casts the flag to int, so bits above bit 30 compare correctly only because GetWindowLong
    /// returns the raw 32-bit value.
    /// </summary>
    private bool HasExtendedStyle(WindowStylesEx style) =>
        (GetWindowLong(Handle, WindowLongFlags.GWL_EXSTYLE) & (int)style) != 0;
}
