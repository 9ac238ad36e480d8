using Quaviren.Windowing;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.Composition;

/// <summary>
/// The registered window class of the compositing hosts: visible child
/// windows without a redirection bitmap, so their content comes from
/// DirectComposition alone.
/// </summary>
internal sealed class HostWindowClass : RegisteredWindowClass<MessageReceivingWindow>
{
    /// <summary>
    /// This name is the key the window class is registered under with Windows.
    /// </summary>
    protected override string ClassName => "QuavirenHost";

    /// <summary>
    /// WS_EX_NOREDIRECTIONBITMAP gives the window no GDI surface, so only its DirectComposition
    /// target draws into it.
    /// </summary>
    protected override Windowing.WindowStyles Styles =>
        new(
            User32.WindowStyles.WS_CHILD |
            User32.WindowStyles.WS_VISIBLE,
            WindowStylesEx.WS_EX_NOREDIRECTIONBITMAP);

    /// <summary>
    /// Wraps a created handle in a window that receives its messages.
    /// </summary>
    protected override MessageReceivingWindow NewWindow(User32.SafeHWND handle) =>
        new(handle);

    /// <summary>
    /// Creates a one-pixel child of <paramref name="parent"/> whose
    /// messages go to <paramref name="onMessage"/>.
    /// </summary>
    public MessageReceivingWindow CreateChild(
        IWindow parent, Func<WindowMessage, bool> onMessage)
    {
        // The child is one pixel at the parent's origin; its size does not bound the composition
        // target drawn into it.
        var child = Create(parent, 0, 0, 1, 1);
        child.HandleWith(onMessage);
        return child;
    }
}
