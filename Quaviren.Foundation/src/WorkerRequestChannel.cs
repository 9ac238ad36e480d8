using System.Diagnostics;

namespace Quaviren.Foundation;

/// <summary>
/// The channel the supervisor talks to its worker over: a named pipe that the worker listens on and the
/// supervisor connects to, once per message. A message is one line of text: the name of a
/// <see cref="WorkerRequest"/>, or one of the hotkey-interception lines below. The worker keeps an instance of the
/// pipe listening at all times: it opens the next one before it closes the one that took a message, so a message
/// sent meanwhile waits for it rather than being lost.
/// </summary>
public static class WorkerRequestChannel
{
    /// <summary>The pipe of this user's logon session, so each signed-in user's supervisor reaches only their
    /// own worker.</summary>
    public static string NameForThisSession { get; } =
        $"Quaviren.WorkerRequests.{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";

    /// <summary>The worker stops acting on its global hotkeys (the supervisor's settings editor is capturing a
    /// chord) until <see cref="HotkeyInterceptionResumed"/>.</summary>
    public const string HotkeyInterceptionSuspended = "HotkeyInterception:Suspended";

    /// <summary>The worker acts on its global hotkeys again.</summary>
    public const string HotkeyInterceptionResumed = "HotkeyInterception:Resumed";
}
