namespace Quaviren.Telemetry.Analytics.Events;

/// <summary>
/// The vocabulary of analytics events, one nested interface per event a publisher raises and a
/// metric listens for; <see cref="Implementation.AnalyticsEvent"/> holds the concrete classes.
/// </summary>
public partial interface IAnalyticsEvent
{
    /// <summary>
    /// Marks the events that, with the user's consent, may also leave the machine.
    /// </summary>
    interface PublishToRemoteSinks : IAnalyticsEvent;

    partial interface HotkeyPressed
    {
        partial interface SwitchOneDesktopOver
        {
            interface CarryingNoWindow : SwitchOneDesktopOver;

            interface CarryingForegroundWindow : SwitchOneDesktopOver;
        }

        interface ToggleGrid : HotkeyPressed
        {
            interface Stitched : ToggleGrid;

            interface PerMonitor : ToggleGrid;
        }
    }

    interface DesktopSwitch : IAnalyticsEvent
    {
        interface Glide : DesktopSwitch
        {
            /// <summary>
            /// A start is a DesktopSwitch but not a Glide, so handlers of Glide never see one.
            /// </summary>
            interface Started : DesktopSwitch
            {
                interface CarryingNoWindow : Started;

                interface CarryingForegroundWindow : Started;
            }
        }

        interface GlideExtended : DesktopSwitch;

        interface CompletedWithoutGlide : DesktopSwitch;

        /// <summary>
        /// Not a DesktopSwitch: no switch happened.
        /// </summary>
        interface RequestToSwitchToDesktopOutsideGridAborted : IAnalyticsEvent;
    }

    interface WindowMove : IAnalyticsEvent
    {
        interface Instant : WindowMove;

        interface NothingToMove : WindowMove;
    }

    interface Overlay : IAnalyticsEvent
    {
        interface OpenAnimationStarted : Overlay
        {
            interface Stitched : OpenAnimationStarted;

            interface PerMonitor : OpenAnimationStarted;
        }

        interface RevealedWithoutZoom : Overlay;

        interface CloseAnimationStarted : Overlay;

        interface ReopenedMidClose : Overlay;
    }
}
