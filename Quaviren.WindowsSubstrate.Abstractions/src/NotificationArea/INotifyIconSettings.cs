/*
 * Lists all notification-area icon settings as a read-only list.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.NotificationArea;

public interface INotifyIconSettings
{
    IReadOnlyList<INotifyIconSetting> All();
}
