/*
 * Static window that hides itself as a mirror host: shown without activation, then cloaked and
 * excluded from live preview.
 */
using Quaviren.Core.Windows.Owned;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Composition.Mirrors.HostWindows;

internal sealed class MirrorHostWindow(OwnedWindowHandle handle) : StaticWindow(handle)
{
    internal void HideAsMirrorHost()
    {
        Handle.ShowWithoutActivating();
        this.Cloak();
        Handle.ExcludeFromLivePreview();
    }
}
