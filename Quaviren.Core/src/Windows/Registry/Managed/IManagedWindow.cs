using Quaviren.WindowsShellFacade.Desktops;

namespace Quaviren.Core.Windows.Registry.Managed
{
    /// <summary>
    /// The managed window's consumer API: <see cref="IRegistryWindow"/> plus resizing,
    /// closing and positioning, and the desktop affinity the window is placed on.
    /// </summary>
    public interface IManagedWindow : IRegistryWindow
        , WindowsShellFacade.Windows.Universal.Resizable.IResizableWindow
        , WindowsShellFacade.Windows.Universal.Closable.IClosableWindow
        , WindowsShellFacade.Windows.Universal.Positionable.IPositionableWindow
    {
        /// <summary>
        /// Which desktop this window is placed on.
        /// </summary>
        DesktopAffinity DesktopAffinity { get; }
    }
}
