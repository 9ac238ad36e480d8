using Quaviren.Core.Windows.Registry;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.Core.Windows.Owned;

public static class OwnedWindowConversion
{
    // the registry mints a registered own window as a NonManagedQuavirenWindow
    public static IPositionableWindow AsWindow(this IOwnedWindow @this) => (IPositionableWindow)WindowRegistry.Current.Of(@this.Handle);
}
