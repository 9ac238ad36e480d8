namespace Quaviren.AvaloniaEX.ControlsEX;

/// <summary>
/// Tracks at most one open instance of a window type, so that opening it twice brings the existing window
/// forward instead of stacking a second one under it.
/// <para>
/// Null once closed, by a handler this type attaches itself rather than one each window must remember to.
/// <see cref="Close"/> shuts a window no one else shut.
/// </para>
/// </summary>
internal sealed class SingleOpenWindow<TWindow>
    where TWindow : QuavirenAvaloniaWindow
{
    /// <summary>
    /// Null when no window is open; set only by ShowOrBringToForeground and cleared by the Closed
    /// handler.
    /// </summary>
    private TWindow? _open;

    /// <summary>
    /// Bring the open window of this type to the foreground, or open a new one from <paramref name="create"/>
    /// if there is none. A second request while one is open never shows a second window.
    /// </summary>
    public void ShowOrBringToForeground(Func<TWindow> create)
    {
        // A window already open is only brought forward; create is not called, so no second
        // instance is built.
        if (_open is { } open)
        {
            open.BringToForeground();
            return;
        }

        // Assigned before Show, so a request that re-enters during Show finds this window rather
        // than building another.
        var window = _open = create();

        // Release the reference when the window goes, so the next request opens afresh rather than
        // bringing a closed window forward.
        window.Closed += (_, _) => _open = null;
        window.Show();

        // After Show(), while there is a window to bring: calling this first would reach for a handle
        // that does not exist yet.
        window.BringToForeground();
    }

    /// <summary>
    /// Close it if open.
    /// </summary>
    public void Close() => _open?.Close();
}
