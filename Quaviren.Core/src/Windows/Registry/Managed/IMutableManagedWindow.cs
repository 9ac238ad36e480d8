using System.Runtime.CompilerServices;
using Quaviren.WindowsShellFacade.Desktops;
using Quaviren.Core.Windows.Registry;

namespace Quaviren.Core.Windows.Registry.Managed
{
    /// <summary>
    /// Shell-internal mutation side of <see cref="IManagedWindow"/>: affinity reassignment.
    /// Internal like <see cref="IMutableRegistryWindow"/>.
    /// </summary>
    internal interface IMutableManagedWindow : IManagedWindow
    {
        /// <summary>
        /// Sets the desktop affinity the window is placed on.
        /// </summary>
        void SetAffinity(DesktopAffinity affinity);
    }
}
