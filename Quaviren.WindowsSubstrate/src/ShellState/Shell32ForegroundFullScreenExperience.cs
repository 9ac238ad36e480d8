using Quaviren.WindowsSubstrate.Abstractions.ShellState;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.ShellState;

/// <summary>
/// Asks the shell whether the user is in a full-screen experience — a full-screen app, a Direct3D full-screen
/// game or presentation mode — the states in which the shell holds its own notifications back.
/// </summary>
public sealed class Shell32ForegroundFullScreenExperience : IForegroundFullScreenExperience
{
    /// <summary>False when the shell cannot tell.</summary>
    public bool OwnsTheScreen =>
        Shell32.SHQueryUserNotificationState(out var state).Succeeded &&
        state is Shell32.QUERY_USER_NOTIFICATION_STATE.QUNS_BUSY
            or Shell32.QUERY_USER_NOTIFICATION_STATE.QUNS_RUNNING_D3D_FULL_SCREEN
            or Shell32.QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE;
}
