using System.Collections.Generic;
using Vanara.PInvoke;
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.Core.Windows.Owned
{
    /// <summary>
    /// The custom-class shape: this class both registers the OS windows of its class and owns
    /// the window instances, so it keeps the registry the message loop uses to find the typed
    /// window for each message.
    /// </summary>
    public abstract class RegisteredWindowClass<TWindow> : NativeWindowClass<TWindow>
        where TWindow : MessageReceivingWindow
    {
        /// <summary>
        /// Every window of this class, keyed by HWND — the class is the single point where OS
        /// message windows exist, so it is the one place the registry can be kept complete.
        /// </summary>
        private readonly Dictionary<HWND, TWindow> _windows = [];

        /// <summary>
        /// Registers the window in the class's registry (so the message loop can reach it by
        /// handle) and removes it again when the window closes. Sealed — every use gets the
        /// bookkeeping.
        /// </summary>
        protected sealed override void OnCreated(TWindow window)
        {
            _windows[window.Handle] = window;
            window.TrackClosingWith(() => _windows.Remove(window.Handle));
        }

        /// <summary>
        /// Create the OS message window: the loop resolves the typed window from the class's
        /// registry on each message, so no live-typed reference exists before the window does.
        /// </summary>
        private protected sealed override OwnedWindowHandle NewHandle(
            WindowHandle? parent, int x, int y, int width, int height)
        {
            var fabric = WindowsSubstrate.Abstractions.OwnedWindows.IOwnedWindowFabric.Current;
            HWND created = default;
            created = fabric.CreateMessageReceivingWindow(
                className: ClassName,
                styles:    Styles,
                parent:    parent?.Hwnd ?? HWND.NULL,
                x: x, y: y, width: width, height: height,
                onMouseMessage: message =>
                    _windows.TryGetValue(created, out var window) &&
                    window.HandleMessage(message));
            return new OwnedWindowHandle(created, fabric);
        }
    }
}
