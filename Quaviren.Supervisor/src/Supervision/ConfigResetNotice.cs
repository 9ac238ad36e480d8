using Quaviren.AvaloniaEX.ControlsEX;

namespace Quaviren.Supervisor.Supervision;

/// <summary>
/// Explains to the user why a change they made to desktops outside Quaviren was reverted.
/// </summary>
internal static class ConfigResetNotice
{
    public static void Show()
    {
        Notice.Show("Quaviren", "Quaviren manages your virtual desktops — their number, names, and wallpapers — so a change you made to them outside Quaviren was put back.\n\nTo change them, use Quaviren's settings.");
    }
}
