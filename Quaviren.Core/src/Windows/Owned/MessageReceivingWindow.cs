using System;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;

namespace Quaviren.Core.Windows.Owned;

// an owned window that hands its mouse messages to a handler
public class MessageReceivingWindow(OwnedWindowHandle handle) : OwnedWindow(handle)
{
    private Func<WindowMouseMessage, bool>? _handler;
    private Action? _onClosing;

    // a null handler leaves every message unhandled
    public void HandleWith(Func<WindowMouseMessage, bool>? handler) => _handler = handler;

    public void CaptureMouse() => Handle.CaptureMouse();
    /// <summary>
    /// Releases capture for the calling thread, whichever window holds it.
    /// </summary>
    public void ReleaseMouse() => WindowHandle.ReleaseMouse();

    // returns whether the message was handled

    internal bool HandleMessage(WindowMouseMessage windowMouseMessage) => _handler?.Invoke(windowMouseMessage) ?? false;

    internal void TrackClosingWith(Action onClosing) => _onClosing = onClosing;

    /// <summary>
    /// Runs during Dispose after the handle has left the own-window set but before it is destroyed.
    /// </summary>
    protected override void OnDisposing() => _onClosing?.Invoke();
}
