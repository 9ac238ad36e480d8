using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.Foundation;

/// <summary>
/// UI access: the token right that lets the worker's hotkeys, overlay and window handling act on every window,
/// elevated ones included. Windows grants it only to a signed executable that asks for it in its manifest and
/// runs from a protected folder (an installed build), so the worker checks it before anything else and refuses
/// to run without it.
/// </summary>
[AntiCorruptionLayer]
public static class UiAccess
{
    /// <summary>
    /// Whether this process's access token carries UI access. A token that cannot be opened carries none as
    /// far as Quaviren is concerned.
    /// </summary>
    public static bool IsGrantedToThisProcess => TokenOfThisProcessHasUiAccess();

    /// <summary>
    /// Tells the user why the worker will not start, and gives the exit code that tells the supervisor not to
    /// launch it again: without UI access no relaunch can do better.
    /// </summary>
    public static int RefuseToRun()
    {
        MessageBox(
            HWND.NULL,
            "Quaviren can't start its desktop features: Windows didn't grant it the access it needs to work with every window.\n\n" +
            "This happens when Quaviren runs from somewhere other than its installed location. Please run the installed Quaviren, or reinstall it.",
            "Quaviren",
            MB_FLAGS.MB_OK | MB_FLAGS.MB_ICONWARNING);
        return WorkerExitCode.QuitForGood;
    }

    private static bool TokenOfThisProcessHasUiAccess()
    {
        if (!AdvApi32.OpenProcessToken(Kernel32.GetCurrentProcess(), AdvApi32.TokenAccess.TOKEN_QUERY, out var token))
        {
            return false;
        }

        using (token)
        {
            return token.GetInfo<uint>(AdvApi32.TOKEN_INFORMATION_CLASS.TokenUIAccess) != 0;
        }
    }
}
