using System.Runtime.InteropServices;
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
    private const int TokenQuery = 0x0008;
    private const int TokenUiAccessClass = 26;

    /// <summary>
    /// Whether this process's access token carries UI access. A token that cannot be read carries none as far
    /// as Quaviren is concerned, and off Windows there is no such token at all.
    /// </summary>
    public static bool IsGrantedToThisProcess => OperatingSystem.IsWindows() && TokenOfThisProcessHasUiAccess();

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
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token))
        {
            return false;
        }

        try
        {
            return GetTokenInformation(token, TokenUiAccessClass, out uint uiAccess, sizeof(uint), out _) && uiAccess != 0;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    // Vanara's AdvApi32 binding (Vanara.PInvoke.Security) is not among the packages this tree restores, so the
    // three calls are bound here.
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out uint tokenInformation, int tokenInformationLength, out int returnLength);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
