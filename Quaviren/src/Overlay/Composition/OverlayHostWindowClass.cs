using Quaviren.WindowsShellFacade.WindowHandles;
using System;
using Quaviren.Core.Windows.Owned;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Vanara.PInvoke;

namespace Quaviren.Overlay.Composition;

// A visible child window without a redirection bitmap: it never paints itself; its content is the
// DirectComposition visual tree bound into it.
internal sealed class OverlayHostWindowClass : RegisteredWindowClass<OverlayHostWindow>
{
    protected override string ClassName => "QuavirenHost";
    /// <summary>
    /// With no redirection bitmap, GDI painting is not shown; only the bound composition tree is.
    /// </summary>
    protected override WindowStyles Styles => new(User32.WindowStyles.WS_CHILD | User32.WindowStyles.WS_VISIBLE, User32.WindowStylesEx.WS_EX_NOREDIRECTIONBITMAP);
    protected override OverlayHostWindow NewWindow(OwnedWindowHandle handle) => new(handle);

    // Position and size are the caller's to set; 0,0,1,1 is a placeholder.
    public OverlayHostWindow CreateChild(WindowHandle parent, Func<WindowMouseMessage, bool> onMessage)
    {
        // A 1x1 child keeps creation valid until the caller sizes it.
        var host = Create(parent, 0, 0, 1, 1);
        // The handler is attached right after creation, so messages before this point are not
        // routed to it.
        host.HandleWith(onMessage);
        return host;
    }
}
