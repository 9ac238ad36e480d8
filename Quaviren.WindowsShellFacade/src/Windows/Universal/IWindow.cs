/*
 * Contract for any window that exposes its WindowHandle.
 */
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.WindowsShellFacade.Windows.Universal;

public interface IWindow
{
    public WindowHandle Handle { get; }
}
