using Microsoft.Win32;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.NotificationArea;

namespace Quaviren.WindowsSubstrate.NotificationArea;

/// <summary>
/// The notification-area icon settings Explorer keeps per executable: one key per icon under
/// <c>HKEY_CURRENT_USER\Control Panel\NotifyIconSettings</c>, holding the icon's <c>ExecutablePath</c> and whether
/// the user promoted it onto the taskbar (<c>IsPromoted</c>). Explorer creates an icon's key the first time the
/// icon appears, and shows the change when <c>IsPromoted</c> is written.
/// </summary>
[AntiCorruptionLayer]
public sealed class RegistryNotifyIconSettings : INotifyIconSettings
{
    private const string SettingsKey = @"Control Panel\NotifyIconSettings";
    private const string ExecutablePathValue = "ExecutablePath";
    private const string IsPromotedValue = "IsPromoted";

    /// <summary>Read afresh on each call, so an icon's key that appeared since is included; keys without an executable path are left out.</summary>
    public IReadOnlyList<INotifyIconSetting> All()
    {
        using var settings = Registry.CurrentUser.OpenSubKey(SettingsKey);
        if (settings is null) return [];
        List<INotifyIconSetting> all = [];
        foreach (var name in settings.GetSubKeyNames())
        {
            using var icon = settings.OpenSubKey(name);
            if (icon?.GetValue(ExecutablePathValue) is string { Length: > 0 } executablePath)
                all.Add(new NotifyIconSetting($@"{SettingsKey}\{name}", executablePath));
        }
        return all;
    }

    /// <summary>One icon's key; its promotion is read and written at each call, as Explorer may change it meanwhile.</summary>
    private sealed class NotifyIconSetting(string keyPath, string executablePath) : INotifyIconSetting
    {
        public string ExecutablePath => executablePath;

        /// <summary>A missing value reads as not promoted, Windows' default for a new icon.</summary>
        public bool IsPromoted
        {
            get
            {
                using var key = Registry.CurrentUser.OpenSubKey(keyPath);
                return key?.GetValue(IsPromotedValue) is 1;
            }
        }

        public void SetPromoted(bool promoted)
        {
            using var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true)
                            ?? throw new InvalidOperationException($@"The notify icon setting HKEY_CURRENT_USER\{keyPath} no longer exists.");
            key.SetValue(IsPromotedValue, promoted ? 1 : 0, RegistryValueKind.DWord);
        }
    }
}
