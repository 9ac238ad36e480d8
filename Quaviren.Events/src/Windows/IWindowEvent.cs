namespace Quaviren.Events.Windows;

/// <summary>
/// What happened to a window. Each variant says which of the narrow PropertyUpdated facts it
/// carries through the concrete <see cref="WindowEvent"/> classes that implement it.
/// </summary>
public partial interface IWindowEvent
{
    interface Created : IWindowEvent;
    interface Destroyed : IWindowEvent;
    interface Moved : IWindowEvent;
    interface Resized : IWindowEvent;
    interface MovedAndResized : IWindowEvent;
    interface Minimized : IWindowEvent;
    interface Unminimized : IWindowEvent;
    interface Maximized : IWindowEvent;
    interface Arranged : IWindowEvent;
    interface Restored : IWindowEvent;
    interface Cloaked : IWindowEvent;
    interface Uncloaked : IWindowEvent;
    interface Restacked : IWindowEvent;
    interface DesktopMembershipChanged : IWindowEvent;

    partial interface PropertyUpdated
    {
        /// <summary>
        /// The window's place in the z-order changed; the new order is read from the windows.
        /// </summary>
        interface ZIndex : PropertyUpdated;
    }
}
