/*
 * Gives a window handle in the registry a distinct sealed type that is also an
 * IPositionableWindow, adding nothing beyond its base class.
 */
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.Core.Windows.Registry.NonManaged;

public sealed class NonManagedQuavirenWindow
	: RegistryWindow, IPositionableWindow
{
	internal NonManagedQuavirenWindow(WindowHandle handle, WindowRegistry registry) : base(handle, registry) { }
}
