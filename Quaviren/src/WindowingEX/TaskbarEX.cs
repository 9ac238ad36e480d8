using Quaviren.Desktops.Windows;
using Quaviren.Windowing;

namespace Quaviren.WindowingEX;

public static class TaskbarEX
{
    /// <summary>
    /// A rendered image of this taskbar (whichever monitor it is on) - see
    /// <see cref="TaskbarCapture"/> for which window gets captured and how.
    /// </summary>
    public static TaskbarCapture Capture(this Taskbar @this) => TaskbarCapture.Of(@this);
}
