/*
 * Foreground and activation extensions for positionable windows, each forwarding to the window's
 * handle: two ways to start bringing it forward, read-only foreground and full-activation checks,
 * and cancelling the handle's internal modal state.
 */
namespace Quaviren.WindowsShellFacade.Windows.Universal.Positionable;

public static class WindowForegroundOperations
{
    public static void StartBringToForeground(this IPositionableWindow @this)
        => @this.Handle.StartBringToForeground();

    public static void BringToForegroundLikeAltTab(this IPositionableWindow @this)
        => @this.Handle.StartBringToForegroundLikeAltTab();

    extension(IPositionableWindow @this)
    {
        public bool IsForeground => @this.Handle.IsForeground;

        public bool IsFullyActivated => @this.Handle.IsFullyActivated;
    }

    public static void CancelInternalModalState(this IPositionableWindow @this)
        => @this.Handle.CancelInternalModalState();
}
