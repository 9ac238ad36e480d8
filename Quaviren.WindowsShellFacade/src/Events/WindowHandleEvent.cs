/*
 * Carries the native window handle an event concerns; the nested ReStacked subtype adds no state
 * and is told apart only by its type.
 */
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.Events;
using Vanara.PInvoke;

namespace Quaviren.WindowsShellFacade.Events;

public class WindowHandleEvent : IWindowHandleEvent
{
    public WindowHandleEvent(HWND hwnd)
    {
        Hwnd = hwnd;
    }

    public HWND Hwnd { get; }

    public class ReStacked : WindowHandleEvent, IWindowHandleEvent.ReStacked
    {
        public ReStacked(HWND hwnd) : base(hwnd)
        {
        }
    }
}
