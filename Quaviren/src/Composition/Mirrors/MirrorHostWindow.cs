using System.Runtime.InteropServices;
using Compze.Contracts;
using Quaviren.Interop;
using Quaviren.UndocumentedDependencies.User32;
using Quaviren.Windowing;
using Vortice.DirectComposition;
using Vanara.PInvoke;
using static Quaviren.UndocumentedDependencies.User32.User32Undocumented;

namespace Quaviren.Composition.Mirrors;

// The cloaked window whose existance is required to host a single stream.
internal sealed class MirrorHostWindow : StaticWindow
{
    /// <summary>
    /// Takes ownership of the handle through the base class.
    /// </summary>
    internal MirrorHostWindow(User32.SafeHWND handle)
        : base(handle)
    {
    }

    /// <summary>
    /// The window is shown first and then cloaked, so it exists as a shown window for composition
    /// without appearing on screen.
    /// </summary>
    internal void HideAsMirrorHost()
    {
        OwnedHandle.Show(ShowWindowCommand.SW_SHOWNOACTIVATE);

        this.Cloak();

        // Keeps the window out of Live Preview.
        ExcludeFromLivePreview();
    }

    private void ExcludeFromLivePreview()
    {
        // The value is pinned so its address stays fixed while the native call reads the four
        // bytes given in cbData.
        var exclude           = GCHandle.Alloc(1, GCHandleType.Pinned);
        var data = new WINDOWCOMPOSITIONATTRIBDATA
        {
            Attrib = WINDOWCOMPOSITIONATTRIB.WCA_EXCLUDED_FROM_LIVEPREVIEW, // The attribute to set
            pvData = exclude.AddrOfPinnedObject(),                          // Pointer to attribute value
            cbData = 4,
        };

        try
        {
            TAssertions.True(PipeAssert._assert(User32Undocumented.SetWindowCompositionAttribute(Handle, ref data)));
        }
        finally
        {
            // Freed in finally, so the pin is released even when the assertion throws.
            exclude.Free();
        }
    }
}
