/*
 * Three window size states; the zero default is Minimized.
 */
namespace Quaviren.WindowsShellFacade.Windows.Infrastructure;

public enum WindowSizeState
{
    Minimized,
    Restored,
    Maximized
}
