namespace Quaviren.Input.Hotkeys;

/// <summary>
/// The families of global hotkeys. A suppression scope keeps one family live and swallows the
/// others.
/// </summary>
public enum GlobalHotkeyGroup
{
    DesktopSwitching,
    WindowMoving,
    StitchedGridToggle,
    PerMonitorGridToggle,
}
