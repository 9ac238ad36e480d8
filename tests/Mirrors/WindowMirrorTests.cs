using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Desktops;
using Quaviren.Desktops.Grid;
using Quaviren.Tests.Switching;
using Quaviren.Tests.Wallpapers;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;
using Vortice.InMemory;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Tests.Mirrors;

/// <summary>
/// The live mirror of a desktop's windows on one monitor: each window mirrored where it sits, following it as the window
/// events report it moving and leaving. On Windows each window's picture is a DWM shared thumbnail visual (an undocumented
/// export this host lacks); here that visual is an empty one that remembers which window it mirrors (see
/// <see cref="MirrorVisuals"/>), so the list side — which windows, where, in what order — is what is read back.
/// </summary>
public sealed class WindowMirrorTests
{
    [Fact]
    public void A_window_opened_moved_or_closed_on_a_desktop_shows_the_same_way_in_that_desktops_mirror()
    {
        using var worker = new WorkerOverStandIns(desktops: 2);
        SwitchingWorker.Idle(TimeSpan.FromMilliseconds(300));
        var window = WorkerOverStandIns.Host.OpenWindow("Mirrored", new RECT(300, 200, 900, 600));
        try
        {
            SwitchingWorker.WaitUntil(() => Desktop(worker).Windows().Any(it => it.Handle.Hwnd == window), "the desktop holds the window");
            var shown = WorkerOverStandIns.OnUi(() =>
            {
                var screen = worker.Resolve<VirtualScreen>();
                // Placed as a preview or a glide places a mirror when it takes it from the cache.
                var mirror = worker.Resolve<DesktopMonitorMirrorCache>().For(new DesktopMonitor(Desktop(worker), screen.PrimaryMonitor));
                mirror.Place(screen.Bounds);
                return new ShownOnTestWindow(worker.Resolve<CompositionDevice>(), mirror.WindowsVisual);
            });
            try
            {
                Assert.Equal(FrameTopLeft(window), MirroredAt(shown, window));

                // The window's app moves it; the mirror follows from the window events alone.
                User32.SetWindowPos(window, HWND.NULL, 700, 350, 600, 400, User32.SetWindowPosFlags.SWP_NOZORDER | User32.SetWindowPosFlags.SWP_NOACTIVATE);
                SwitchingWorker.WaitUntil(() => MirroredAt(shown, window) == FrameTopLeft(window), "the mirror shows the window where it moved");

                WorkerOverStandIns.Host.CloseWindow(window);
                SwitchingWorker.WaitUntil(() => MirroredAt(shown, window) is null, "the closed window has left the mirror");
            }
            finally
            {
                WorkerOverStandIns.OnUi(() => { shown.Dispose(); return 0; });
            }
        }
        finally
        {
            WorkerOverStandIns.Host.CloseWindow(window);
        }
    }

    private static Desktop Desktop(WorkerOverStandIns worker) => worker.Resolve<DesktopGrid>().Desktops[0];

    private static (float Right, float Down) FrameTopLeft(HWND window)
    {
        var frame = ((WindowHandle)window).FrameBounds;
        return ((float)frame.Left, (float)frame.Top);
    }

    /// <summary>Where the committed mirror places the picture of <paramref name="window"/>: its container's translation.</summary>
    private static (float Right, float Down)? MirroredAt(ShownOnTestWindow shown, HWND window)
    {
        var containers = shown.Composed?.Children ?? [];
        var container = containers.FirstOrDefault(it => it.Children.Any(child => MirrorVisuals.Of(child.NativePointer)?.Source.Hwnd == window));
        return container?.Transform is { } transform ? (transform.Element(2, 0).Constant, transform.Element(2, 1).Constant) : null;
    }
}
