using Quaviren.Core.Windows.Owned;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Quaviren.AvaloniaEX.ControlsEX;

/// <summary>
/// The Avalonia window that every view should derive from, instead of <see cref="Window"/> itself.
/// <para>
/// It exists so a view can be a window — reachable through <see cref="IWindow"/> and
/// <see cref="IOwnedWindow"/> like any other — without handing every view its own copy of the
/// interop. The window handle comes from <see cref="Avalonia.Controls.TopLevel"/>, and
/// foreground/focus goes through the facade's <see cref="WindowForegroundOperations"/>, which is the
/// whole reason that logic lives in one place.
/// </para>
/// </summary>
public class QuavirenAvaloniaWindow : Window, IOwnedWindow, IWindow
{
    /// <summary>
    /// The native window handle, for the Windows shell facade.
    /// </summary>
    public WindowHandle Handle => this.WindowHandle;

    /// <summary>
    /// Bring this window to the foreground and give it keyboard focus.
    /// </summary>
    public void BringToForeground()
    {
        // The facade call comes first so the window is already being raised when Avalonia
        // activates it; Activate alone hands over keyboard focus but may not bring the window in
        // front of other applications.
        // Only a window the platform made as a Win32 window has a handle for the facade; on another platform
        // (X11, headless) Activate below is all there is.
        if (TryGetPlatformHandle()?.HandleDescriptor == "HWND")
            WindowForegroundOperations.StartBringToForeground(OwnedWindowConversion.AsWindow(this));
        // Activate also gives keyboard focus, which the foreground request on its own does not
        // promise.
        Activate();
    }
}
