using System.Runtime.CompilerServices;
using Quaviren.WindowsSubstrate.Abstractions.Events;
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.Core.EventsEX;

public static class EventHwndConverter
{
    extension(IWindowEventBase @this)
    {
         public WindowHandle Window => @this.Hwnd;
    }
}
