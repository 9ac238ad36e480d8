using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

/// <summary>
/// The window whose content we actually want on screen, wherever it's hosted. It
/// captures the window's original style, extended style and parent <em>before</em>
/// any changes, so restoring puts back what was really there.
/// </summary>
public sealed class WallpaperContentWindow
{
    /// <summary>
    /// Captured once on construction, before any of this library's own tweaks run.
    /// </summary>
    private readonly OriginalWindowState _original;

    internal HWND Handle { get; }

    /// <summary>Wraps the given window and captures its current style and parent for later restoring.</summary>
    public WallpaperContentWindow(HWND handle)
    {
        Handle = handle;
        _original = OriginalWindowState.Capture(this);
    }

    internal void MakeChildWindow()
    {
        int style = GetWindowLong(Handle, WindowLongFlags.GWL_STYLE);
        // Masking with int.MaxValue clears bit 31, which is WS_POPUP; a child window cannot also
        // be a popup.
        style = (style | (int)WindowStyles.WS_CHILD | (int)WindowStyles.WS_VISIBLE) & int.MaxValue; // drop WS_POPUP
        SetWindowLong(Handle, WindowLongFlags.GWL_STYLE, style);
    }

    internal void MakeLayeredAndOpaque()
    {
        int exStyle = GetWindowLong(Handle, WindowLongFlags.GWL_EXSTYLE);
        SetWindowLong(Handle, WindowLongFlags.GWL_EXSTYLE, exStyle | (int)WindowStylesEx.WS_EX_LAYERED);
        // Alpha 255 of 255 means no transparency; the colour key is unused because only LWA_ALPHA
        // is set.
        SetLayeredWindowAttributes(Handle, default, 255, LayeredWindowAttributes.LWA_ALPHA);
    }

    internal void ParentIntoAndFill(DesktopWindow host)
    {
        SetParent(Handle, host.Handle);
        // Sizes to the host's screen rectangle but places at 0,0, which is client-relative for a
        // child.
        GetWindowRect(host.Handle, out RECT hostRect);
        SetWindowPos(Handle, HWND.NULL, 0, 0, hostRect.Width, hostRect.Height,
            SetWindowPosFlags.SWP_NOZORDER | SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_SHOWWINDOW);
    }

    /// <summary>
    /// With SWP_NOSIZE and SWP_NOMOVE, only Z-order changes; the window is inserted directly after
    /// the anchor.
    /// </summary>
    internal void PlaceJustBeneath(DesktopIconView anchor) =>
        SetWindowPos(Handle, anchor.Handle, 0, 0, 0, 0,
            SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOACTIVATE);

    /// <summary>The raised layout's Z-order invariant: content sits immediately beneath the shell item view.</summary>
    internal bool IsImmediatelyBeneath(DesktopIconView anchor) =>
        GetWindow(anchor.Handle, GetWindowCmd.GW_HWNDNEXT) == Handle;

    /// <summary>True when the window is parented to <paramref name="expectedParent"/> and that parent has a non-zero size.</summary>
    internal bool IsAttachedTo(DesktopWindow expectedParent) =>
        GetParent(Handle) == expectedParent.Handle
        && GetWindowRect(expectedParent.Handle, out RECT rc)
        && rc.Width > 0 && rc.Height > 0;

    /// <summary>
    /// Parent goes back first so the restored style applies to the window in its original position
    /// in the hierarchy; a captured null parent means top-level.
    /// </summary>
    internal void RestoreToPristineState()
    {
        // Restore the original parent.
        SetParent(Handle, _original.Parent?.Handle ?? HWND.NULL);
        // Reset the window styles to their initial values.
        SetWindowLong(Handle, WindowLongFlags.GWL_STYLE, _original.Style);
        // Also removes WS_EX_LAYERED if it was absent originally.
        SetWindowLong(Handle, WindowLongFlags.GWL_EXSTYLE, _original.ExtendedStyle);
        // Apply the restored styles.
        SetWindowPos(Handle, HWND.NULL, 0, 0, 0, 0,
            SetWindowPosFlags.SWP_FRAMECHANGED | SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOZORDER | SetWindowPosFlags.SWP_NOACTIVATE);
    }

    private readonly record struct OriginalWindowState(int Style, int ExtendedStyle, DesktopWindow? Parent)
    {
        public static OriginalWindowState Capture(WallpaperContentWindow window)
        {
            // Captured at construction, so a window that is already attached elsewhere would be
            // restored to that host, not to top-level.
            HWND parent = GetParent(window.Handle);
            return new OriginalWindowState(
                GetWindowLong(window.Handle, WindowLongFlags.GWL_STYLE),
                GetWindowLong(window.Handle, WindowLongFlags.GWL_EXSTYLE),
                parent == HWND.NULL ? null : new DesktopWindow(parent));
        }
    }
}
