using Quaviren.WindowsSubstrate.Abstractions.Events;

namespace Quaviren.WindowsShellFacade.Events;

/// <summary>
/// A change the shell facade itself made to a window, published on the event bus; the nested
/// interfaces name which change.
/// </summary>
public interface IWindowHandleEvent : IWindowEventBase
{
    /// <summary>
    /// The window's place in the stacking order changed.
    /// </summary>
    public interface ReStacked : IWindowHandleEvent;
}
