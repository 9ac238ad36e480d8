using Quaviren.Foundation.Infrastructure;
using static Vanara.PInvoke.User32;

namespace Quaviren.Supervisor.Supervision;

/// At launch a build past its expiry asks whether to update now; a second notice reports when the update could not be reached.
[AntiCorruptionLayer]
internal static class ExpiredBuildNotice
{
    /// <summary>
    /// Returns true only when the user answers Yes. Closing or answering No means no update.
    /// </summary>
    public static bool AsksToUpdateNow()
    {
        const string text =
            "This version of Quaviren is too old. You must update to keep using it.\n\n" +
            "Update now?";

        // A native MessageBox with no owner window is used, so it can show without any Avalonia
        // window.
        return MessageBox(Vanara.PInvoke.HWND.NULL, text, "Quaviren", MB_FLAGS.MB_YESNO | MB_FLAGS.MB_ICONEXCLAMATION) == MB_RESULT.IDYES;
    }

    public static void ShowCouldNotUpdate()
    {
        const string text =
            "Couldn't reach the update right now. Quaviren can't run until it is updated — please try again later.";

        MessageBox(Vanara.PInvoke.HWND.NULL, text, "Quaviren", MB_FLAGS.MB_OK | MB_FLAGS.MB_ICONEXCLAMATION);
    }
}
