/*
 * A distinct sealed registry window type with no members of its own; only this assembly can
 * construct it.
 */
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.Core.Windows.Registry.WindowsShellChrome;

public sealed class Taskbar : RegistryWindow
{
	internal Taskbar(WindowHandle handle, WindowRegistry registry) : base(handle, registry) { }
}
