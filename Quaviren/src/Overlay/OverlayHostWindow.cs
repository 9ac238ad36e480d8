using Quaviren.Composition;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Core.Windows.Owned;
using Quaviren.WindowsShellFacade.Windows.Universal;

namespace Quaviren.Overlay;

// The overlay's window: a message-receiving window that a composition visual tree can be bound into.
public sealed class OverlayHostWindow : MessageReceivingWindow, ICompositionHost
{
    /// <summary>
    /// Created only by OverlayHostWindowClass, which attaches the message handler.
    /// </summary>
    internal OverlayHostWindow(Quaviren.WindowsShellFacade.WindowHandles.OwnedWindowHandle handle) : base(handle) { }

    public nint IntPointer => Handle.IntPointer;
}
