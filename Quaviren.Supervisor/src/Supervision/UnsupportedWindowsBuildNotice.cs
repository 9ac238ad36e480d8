using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.Supervisor.Supervision;

/// <summary>
/// "This Windows version isn't one Quaviren can run on at all" — see
/// <see cref="VirtualDesktopCapabilities"/> for what is and isn't supported. Says so once,
/// and the supervisor then exits cleanly rather than starting a broken experience.
/// </summary>
[AntiCorruptionLayer]
internal static class UnsupportedWindowsBuildNotice
{
    /// <summary>Called before Avalonia or the worker process is started, so it uses a classic
    /// Win32 message box that blocks until dismissed.</summary>
    public static void Show() =>
        MessageBox(
            HWND.NULL,
            "Quaviren can't run on this version of Windows.\n\n" +
            "It needs Windows 10 version 22H2, or Windows 11 version 22H2 or newer. The virtual-desktop features Quaviren is built on aren't available on this PC's version of Windows, so Quaviren has not started.",
            "Quaviren",
            MB_FLAGS.MB_OK | MB_FLAGS.MB_ICONWARNING);
}
