/*
 * Three window size states as plain enum values, numbered from zero.
 */
namespace Quaviren.Windowing;

public enum WindowSizeState
{
    Minimized,
    Restored,
    Maximized,
};
