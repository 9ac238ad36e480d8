using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Resizable;

namespace Quaviren.WindowManagement;

/// <summary>
/// What a middle click with a gesture chord held does to the window under it, once the middle button
/// is released: a maximized window is restored, any other is maximized.
/// </summary>
internal static class MiddleClickAction
{
    public static Action For(ManagedWindow window) => () =>
    {
        if (window.IsMaximized) window.RestoreToNormal();
        else window.Maximize();
    };
}
