namespace Quaviren.Desktops;

/// <summary>
/// How much of the focus hand-over a desktop switch does itself.
/// </summary>
public enum DesktopSwitchBehavior
{
    /// <summary>Remembers the departing desktop's focus and restores the arriving one's.</summary>
    Default,

    /// <summary>Only switches; focus is left to the caller (or to the system).</summary>
    SkipWindowFocusManagement,

    /// <summary>
    /// Remembers the departing desktop's focus, but neither seizes the foreground nor brings a window
    /// forward on arrival, so whoever holds the foreground (the overlay) keeps it.
    /// </summary>
    SkipWindowForegroundManagement,
}
