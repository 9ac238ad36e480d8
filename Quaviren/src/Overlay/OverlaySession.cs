using Compze.Internals.Logging;
using Quaviren.Composition.Mirrors;
using Quaviren.Desktops;
using Quaviren.Desktops.Grid;
using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Overlay.Interaction;
using Quaviren.Overlay.Stitched;
using Quaviren.Windowing;
using Vanara.PInvoke;

namespace Quaviren.Overlay;

/// <summary>
/// One open of the overlay. Owns the <see cref="OverlayWindow"/> and the
/// <see cref="DesktopGrid"/> it was built for.
/// </summary>
public sealed class OverlaySession : IDisposable
{
    private static readonly ILevelLogger InfoLog = CompzeLogger.For<OverlaySession>().Info();

    private readonly DesktopGrid _desktops;
    private readonly OverlayWindow _window;

    private OverlaySession(DesktopGrid desktops, OverlayWindow window)
    {
        _desktops = desktops;
        _window = window;
    }

    public OverlayWindow Window => _window;

    /// <summary>
    /// Build everything once, off screen — the window, its surface and the previews — and hide it
    /// again, so a later <see cref="Reveal"/> only has to show what is already built.
    /// </summary>
    internal static OverlaySession Open(DesktopMonitorMirrorCache cache,
        DesktopGrid desktops,
        OverlaySurfaceFactory surfaceFactory,
        RegionStyle style,
        Action<Desktop> onActivate,
        Func<DesktopDrop, PendingDrop> onDrop,
        Action onDismiss,
        bool wrap)
    {
        using (InfoLog.ExecutionTime("build grid (hidden, ready to reveal)"))
        {
            var screen = VirtualScreen.Current();
            OverlayWindow window;
            using (InfoLog.ExecutionTime("construct overlay window"))
                window = new OverlayWindow(cache, screen, surfaceFactory, style, desktops, onActivate, onDrop, onDismiss, wrap);

            // The session is created before the window is shown, so Hide can run through it once
            // the surface exists.
            var session = new OverlaySession(desktops, window);

            // Shown once, off screen: this makes Avalonia create the native window, the hosted
            // child window and, with its first size, the surface.
            using (InfoLog.ExecutionTime("build surface + previews (off-screen, invisible)"))
                ((Avalonia.Controls.WindowBase)window).Show();

            // Hidden right after the off-screen show, so the built window, surface and previews
            // stay ready for Reveal without ever being visible.
            session.Hide();

            return session;
        }
    }

    /// <summary>
    /// Hide the window without closing it, so the surface stays reusable.
    /// <para>Also aborts any running zoom and deactivates the surface.</para>
    /// </summary>
    public void Hide()
    {
        ((Avalonia.Controls.WindowBase)_window).Hide();
        _window.Surface?.AbortZoom();
        _window.Surface?.Deactivate();
    }

    /// <summary>The dismiss/switch counterpart of <see cref="Reveal"/>: plays the close zoom
    /// towards <paramref name="target"/>, then hides the window and calls
    /// <paramref name="onConcealed"/>. Without a surface the window is hidden immediately,
    /// and <paramref name="onConcealed"/> still runs afterwards.</summary>
    public void CloseWithZoom(DesktopId? target, Action onConcealed)
    {
        var surface = _window.Surface;
        if (surface is null)
        { Hide(); onConcealed(); return; }

        // Only the close animation's callback hides the window, so the zoom plays to its end
        // before anything disappears.
        surface.PlayClose(target, () =>
        {
            ((Avalonia.Controls.WindowBase)_window).Hide();
            // Deactivated after hiding, the same order Hide uses, but without aborting a zoom that
            // has just finished.
            surface.Deactivate();
            onConcealed();
        });
    }

    /// <summary>Refreshes the surface's desktop membership.</summary>
    public void RefreshPreviews()
        => _window.Surface?.RefreshMembership();

    /// <summary>
    /// Show the already-built grid. Returns false, showing nothing, when the surface was built
    /// for another screen layout or desktop set.
    /// </summary>
    /// <param name="animated">Whether the open runs the reveal animation.</param>
    /// <param name="animateFocusRing">Passed on to the surface once the reveal is done.</param>
    /// <param name="onOpened">Fires once the reveal has finished.</param>
    public bool Reveal(bool animated, bool animateFocusRing, Action onOpened)
    {
        var surface = _window.Surface;

        if (surface is not null)
        {
            // A surface built for another screen layout or desktop set would draw wrong regions,
            // so the caller gets false and nothing is shown or attached.
            if (surface.IsStaleFor(VirtualScreen.Current(), _desktops))
                return false;
            surface.Attach();
            // Every preview is refreshed on each reveal, because the surface was built earlier and
            // may be out of date.
            surface.RefreshAllPreviews();
        }

        _window.Reveal(animated, animateFocusRing, onOpened);

        return true;
    }

    /// <summary>
    /// Closing the window disposes its host, and with it the surface and the hosted child window.
    /// </summary>
    public void Dispose() => _window.Close();
}
