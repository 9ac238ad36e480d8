/*
 * Defines the concrete analytics event classes as a nested tree that mirrors the nested event
 * interfaces, so each class implements the interface at the matching path. Only the non-abstract
 * classes can be created, and none of them is subclassed here; the abstract levels group related
 * events for type tests. The one event that carries data is the one-desktop-over hotkey press,
 * whose direction is fixed at construction and read-only afterward. Nesting does not always match
 * inheritance, since some nested classes derive from an outer ancestor rather than from the class
 * they sit in.
 */
using Quaviren.Geometry;

namespace Quaviren.Telemetry.Analytics.Events.Implementation;

public abstract class AnalyticsEvent : IAnalyticsEvent
{
    #region DesktopSwitch Events

    public abstract class DesktopSwitch : AnalyticsEvent, IAnalyticsEvent.DesktopSwitch
    {
        public abstract class Glide : DesktopSwitch
        {
            #region Sub Events

            /// <summary>
            /// Started and Extended sit inside Glide but derive from DesktopSwitch directly, so an
            /// instance of either is not a Glide.
            /// </summary>
            public abstract class Started : DesktopSwitch, IAnalyticsEvent.DesktopSwitch.Glide.Started
            {
                public class CarryingNoWindow : Started,
                    IAnalyticsEvent.DesktopSwitch.Glide.Started.CarryingNoWindow;

                public class CarryingForegroundWindow : Started,
                    IAnalyticsEvent.DesktopSwitch.Glide.Started.CarryingForegroundWindow;
            }

            public class Extended : DesktopSwitch, IAnalyticsEvent.DesktopSwitch.GlideExtended;

            #endregion
        }

        public class CompletedWithoutGlide : DesktopSwitch, IAnalyticsEvent.DesktopSwitch.CompletedWithoutGlide;

        /// <summary>
        /// Derives from AnalyticsEvent rather than DesktopSwitch, so a DesktopSwitch class type
        /// test does not match it, even though it implements the DesktopSwitch interface branch.
        /// </summary>
        public class RequestToSwitchToDesktopOutsideGridAborted : AnalyticsEvent,
            IAnalyticsEvent.DesktopSwitch.RequestToSwitchToDesktopOutsideGridAborted;
    }

    #endregion

    #region Hotkey Events

    public abstract class HotkeyPressed : AnalyticsEvent, IAnalyticsEvent.HotkeyPressed
    {
        public abstract class SwitchOneDesktopOver : HotkeyPressed, IAnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver
        {
            /// <summary>
            /// Direction is assigned only here and has no setter, so it stays fixed for the event's
            /// life; each subclass passes it through its primary constructor.
            /// </summary>
            protected SwitchOneDesktopOver(Direction direction) =>
                Direction = direction;

            public Direction Direction { get; }

            public class CarryingNoWindow(Direction direction) : SwitchOneDesktopOver(direction),
                IAnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver.CarryingNoWindow;

            public class CarryingForegroundWindow(Direction direction) : SwitchOneDesktopOver(direction),
                IAnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver.CarryingForegroundWindow;
        }

        public abstract class ToggleGrid : HotkeyPressed, IAnalyticsEvent.HotkeyPressed.ToggleGrid
        {
            public class Stitched : ToggleGrid, IAnalyticsEvent.HotkeyPressed.ToggleGrid.Stitched;

            public class PerMonitor : ToggleGrid, IAnalyticsEvent.HotkeyPressed.ToggleGrid.PerMonitor;
        }
    }

    #endregion

    #region WindowMove

    public abstract class WindowMove : AnalyticsEvent, IAnalyticsEvent.WindowMove
    {
        public class Instant : WindowMove, IAnalyticsEvent.WindowMove.Instant;

        public class NothingToMove : WindowMove, IAnalyticsEvent.WindowMove.NothingToMove;
    }

    #endregion

    #region Overlay Events

    public abstract class Overlay : AnalyticsEvent, IAnalyticsEvent.Overlay
    {
        public abstract class OpenAnimationStarted : Overlay, IAnalyticsEvent.Overlay.OpenAnimationStarted
        {
            public class Stitched : OpenAnimationStarted, IAnalyticsEvent.Overlay.OpenAnimationStarted.Stitched;

            public class PerMonitor : OpenAnimationStarted, IAnalyticsEvent.Overlay.OpenAnimationStarted.PerMonitor;
        }

        public class RevealedWithoutZoom : Overlay, IAnalyticsEvent.Overlay.RevealedWithoutZoom;

        public class CloseAnimationStarted : Overlay, IAnalyticsEvent.Overlay.CloseAnimationStarted;

        public class ReopenedMidClose : Overlay, IAnalyticsEvent.Overlay.ReopenedMidClose;
    }

    #endregion
}
