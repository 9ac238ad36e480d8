/*
 * Distinguishes three kinds of window as plain enum values, numbered from zero.
 */
namespace Quaviren.Windowing;

public enum WindowKind
{
    Application,
    Taskbar,
    ShellChrome,
};
