/*
 * Defines the concrete window events, each tied to the handle of the window it concerns, and the
 * PropertyUpdated facets that let a consumer read a new position, size, placement state or cloak
 * state from any event that carries one. Each class implements its kind-specific interface plus
 * every facet its data supports. A consumer matching on PropertyUpdated.Size therefore sees
 * Created, Resized, MovedAndResized, Maximized, Arranged and Restored alike. Events built from
 * bounds split the ScreenRect into its top-left point and size at construction.
 */
using Vanara.PInvoke;
using Quaviren.WindowsSubstrate.Abstractions.Events;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Events.Windows;

public partial interface IWindowEvent : IWindowEventBase
{
    partial interface PropertyUpdated: IWindowEvent
    {
        /// <summary>
        /// Implemented by Cloaked, which reports true, and Uncloaked, which reports false.
        /// </summary>
        interface IsCloaked : PropertyUpdated
        {
            bool IsCloaked { get; }
        }

        /// <summary>
        /// Implemented by Minimized, Unminimized, Maximized, Arranged and Restored. Only
        /// Unminimized takes its value from the caller; the others return a fixed state.
        /// </summary>
        interface PlacementState : PropertyUpdated
        {
            WindowPlacementState PlacementState { get; }
        }

        /// <summary>
        /// Implemented by Created, Moved, MovedAndResized, Maximized, Arranged and Restored.
        /// </summary>
        interface Position : PropertyUpdated
        {
            ScreenPoint Position { get; }
        }

        interface Size : PropertyUpdated
        {
            ScreenSize Size { get; }
        }
    }
}

/// <summary>
/// Base of every window event; it keeps the handle of the window the event is about.
/// </summary>
public abstract class WindowEvent(HWND window) : IWindowEvent
{
    public HWND Hwnd { get; } = window;

    /// <summary>
    /// A new window reports its initial bounds as both a position update and a size update.
    /// </summary>
    public class Created(HWND window, ScreenRect bounds) : WindowEvent(window), IWindowEvent.Created, IWindowEvent.PropertyUpdated.Position, IWindowEvent.PropertyUpdated.Size
    {

        /// <summary>
        /// Captured once at construction: bounds with top-left (10,20) and size 300x200 give
        /// Position (10,20) and Size 300x200.
        /// </summary>
        public  ScreenPoint Position { get; } =bounds.TopLeft;
        public  ScreenSize Size { get; } = bounds.Size;
    }

    public class Destroyed(HWND window) : WindowEvent(window), IWindowEvent.Destroyed;

    public class Moved(HWND window, ScreenPoint position) : WindowEvent(window), IWindowEvent.Moved, IWindowEvent.PropertyUpdated.Position
    {

        public ScreenPoint Position { get; } = position;
    }

    public class Resized(HWND window, ScreenSize size) : WindowEvent(window), IWindowEvent.Resized, IWindowEvent.PropertyUpdated.Size
    {

        public ScreenSize Size { get; } = size;
    }

    public class MovedAndResized(HWND window, ScreenRect bounds) : WindowEvent(window), IWindowEvent.MovedAndResized, IWindowEvent.PropertyUpdated.Position, IWindowEvent.PropertyUpdated.Size
    {

        public ScreenPoint Position { get; } = bounds.TopLeft;
        public ScreenSize Size { get; } = bounds.Size;
    }

    /// <summary>
    /// Carries no bounds, so it updates only the placement state.
    /// </summary>
    public class Minimized(HWND window) : WindowEvent(window), IWindowEvent.Minimized, IWindowEvent.PropertyUpdated.PlacementState
    {
        public WindowPlacementState PlacementState => WindowPlacementState.Minimized;
    }

    /// <summary>
    /// The caller supplies the resulting state, so it is not fixed to Normal.
    /// </summary>
    public class Unminimized(HWND window, WindowPlacementState placementState) : WindowEvent(window), IWindowEvent.Unminimized, IWindowEvent.PropertyUpdated.PlacementState
    {

        public WindowPlacementState PlacementState { get; } = placementState;
    }

    public class Maximized(HWND window, ScreenRect bounds) : WindowEvent(window), IWindowEvent.Maximized, IWindowEvent.PropertyUpdated.Position, IWindowEvent.PropertyUpdated.Size, IWindowEvent.PropertyUpdated.PlacementState
    {

        public ScreenPoint Position { get; } = bounds.TopLeft;
        public ScreenSize Size { get; } = bounds.Size;
        public WindowPlacementState PlacementState => WindowPlacementState.Maximized;
    }

    public class Arranged(HWND window, ScreenRect bounds) : WindowEvent(window), IWindowEvent.Arranged, IWindowEvent.PropertyUpdated.Position, IWindowEvent.PropertyUpdated.Size, IWindowEvent.PropertyUpdated.PlacementState
    {

        public ScreenPoint Position { get; } = bounds.TopLeft;
        public ScreenSize Size { get; } = bounds.Size;
        public WindowPlacementState PlacementState => WindowPlacementState.Arranged;
    }

    /// <summary>
    /// Reports Normal placement together with the restored bounds.
    /// </summary>
    public class Restored(HWND window, ScreenRect bounds) : WindowEvent(window), IWindowEvent.Restored, IWindowEvent.PropertyUpdated.Position, IWindowEvent.PropertyUpdated.Size, IWindowEvent.PropertyUpdated.PlacementState
    {

        public ScreenPoint Position { get; } = bounds.TopLeft;
        public ScreenSize Size { get; } = bounds.Size;
        public WindowPlacementState PlacementState => WindowPlacementState.Normal;
    }

    public class Cloaked(HWND window) : WindowEvent(window), IWindowEvent.Cloaked, IWindowEvent.PropertyUpdated.IsCloaked
    {
        public bool IsCloaked => true;
    }

    public class Uncloaked(HWND window) : WindowEvent(window), IWindowEvent.Uncloaked, IWindowEvent.PropertyUpdated.IsCloaked
    {
        public bool IsCloaked => false;
    }

    /// <summary>
    /// Carries nothing beyond the handle; it signals a change in stacking order through the ZIndex
    /// facet.
    /// </summary>
    public class Restacked(HWND window) : WindowEvent(window), IWindowEvent.Restacked, IWindowEvent.PropertyUpdated.ZIndex;

    /// <summary>
    /// Implements no PropertyUpdated facet, so consumers matching on facets never see it.
    /// </summary>
    public class DesktopMembershipChanged(HWND window) : WindowEvent(window), IWindowEvent.DesktopMembershipChanged;
}
