using Microsoft.Win32;
using Quaviren.Foundation.Infrastructure;
using Quaviren.UndocumentedDependencies.SettingsHandlers;
using Quaviren.WindowsSubstrate.Abstractions.Settings;

namespace Quaviren.WindowsSubstrate.Settings;

/// <summary>
/// "When I snap a window, suggest what I can snap next to it" (Snap Assist). Read where Explorer keeps it;
/// changed through the Settings app's own handler for it, so Explorer applies the change at once (a registry
/// write alone would wait until Explorer reads the value again).
/// </summary>
[AntiCorruptionLayer]
public sealed class SettingsHandlerSnapSuggestionsSetting : ISnapSuggestionsSetting
{
    private const string SettingId = "SystemSettings_MultiTasking_SnapAssistEnabled";
    private const string ExplorerAdvancedKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string SnapAssistValue = "SnapAssist";

    /// <summary>
    /// Opened on first change, not on construction; a failed open is not remembered, so the next change tries
    /// again.
    /// </summary>
    private readonly Lazy<SystemSetting> _handler = new(() => SystemSetting.Open(SettingId), LazyThreadSafetyMode.PublicationOnly);

    /// <summary>A missing value reads as on, Windows' default.</summary>
    public bool IsOn => Registry.GetValue(ExplorerAdvancedKey, SnapAssistValue, 1) is not 0;

    public void SetIsOn(bool on) => _handler.Value.SetBoolean("Value", on);
}
