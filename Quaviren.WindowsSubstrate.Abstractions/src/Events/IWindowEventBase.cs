/*
 * Base contract for window events: it carries the raw HWND, but the Obsolete attribute steers
 * consumers toward an extension member instead.
 */
using Compze.Abstractions.Tessaging.Public;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.Events;

public interface IWindowEventBase : ITevent
{
    [Obsolete(@"Do not use. Use the Window extension that provides a WindowHandle instead. 
The events themselves cannot use WindowHandle since it would cause a circular assembly dependency, 
thus the HWND here marked as Obsolete and an extension member elsewhere that gives all the consumers of the events a WindowHandle to work with instead of the HWND")]
    HWND Hwnd { get; }
}
