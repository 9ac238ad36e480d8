/*
 * Window categories; the zero default value is UnknownPotentiallyApplication.
 */
namespace Quaviren.WindowsShellFacade.WindowHandles;

public enum WindowKind
{
    UnknownPotentiallyApplication,
    Taskbar,
    ShellChrome,
}
