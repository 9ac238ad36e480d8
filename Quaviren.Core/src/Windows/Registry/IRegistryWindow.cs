namespace Quaviren.Core.Windows.Registry
{
    /// <summary>
    /// The minimum identity a window has in the window registry.
    /// </summary>
    public interface IRegistryWindow : WindowsShellFacade.Windows.Universal.IWindow
    {
        /// <summary>
        /// The window's position in the registry's Z-order.
        /// </summary>
        int ZIndex { get; }
    }
}
