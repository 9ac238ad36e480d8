/*
 * Adds the one-desktop-over hotkey event to the event interfaces, giving it a Direction and
 * inheriting PublishToRemoteSinks both directly and through HotkeyPressed.
 */
using Compze.Abstractions.Tessaging.Public;
using Quaviren.Geometry;

namespace Quaviren.Telemetry.Analytics.Events;

public partial interface IAnalyticsEvent : ITevent
{
    partial interface HotkeyPressed : PublishToRemoteSinks
    {
        partial interface SwitchOneDesktopOver : HotkeyPressed, PublishToRemoteSinks
        {
            Direction Direction { get; }
        }
    }
}
