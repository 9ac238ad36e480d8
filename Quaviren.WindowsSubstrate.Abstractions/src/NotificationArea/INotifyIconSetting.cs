/*
 * One notification-area icon setting, keyed by executable path, whose promoted flag can be read
 * and set.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.NotificationArea;

public interface INotifyIconSetting
{
    string ExecutablePath { get; }

    bool IsPromoted { get; }

    void SetPromoted(bool promoted);
}
