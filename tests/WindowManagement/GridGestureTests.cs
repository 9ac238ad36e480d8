using Quaviren.Overlay;
using Quaviren.Tests.Overlay;
using Quaviren.Tests.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;
using static Quaviren.Tests.Overlay.OverlayWorker;

namespace Quaviren.Tests.WindowManagement;

/// <summary>
/// Alt+Win inside the open stitched grid, on a window shown in another desktop's preview: the worker on a 2×2 grid with
/// its window gestures on, the user's hand on the stand-in keyboard and mouse, the window read back from the stand-in.
/// </summary>
public sealed class GridGestureTests
{
    [Fact]
    public void An_Alt_Win_click_on_a_window_in_a_preview_snaps_it_on_its_own_desktop()
    {
        using var worker = new OverlayWorker(2, 2, configure: it => (it.ControlWindowsWithAltWinMouse, it.EnableAnimations) = (true, false));
        var window = worker.OpenWindow("Notes", 200, 150, 800, 600);
        Host.MoveWindowToVirtualDesktop(window, DesktopId(2));
        Type(Space, Win, Shift);
        WaitUntil(() => HeadlessUi.OpenWindows.OfType<OverlayWindow>().Any(), "the stitched grid open");

        // The left-middle cell of the window as desktop 2's preview shows it.
        var (x, y) = HeadlessUi.Run(() =>
        {
            var grid = HeadlessUi.OpenWindows.OfType<OverlayWindow>().First().Grid!;
            var shown = grid.Previews.First(it => it.Desktop.Index == 2).Placement.ToOverlay(new ScreenRect(new ScreenPoint(280, 450), new ScreenSize(0, 0)));
            return ((int)(grid.VirtualScreen.Bounds.Left + shown.Left), (int)(grid.VirtualScreen.Bounds.Top + shown.Top));
        });
        MouseTo(x, y);
        using (Hand.Holding(Hand.Alt, Hand.Win)) ClickAt(x, y);

        var work = Host.Monitors[0].WorkArea;
        WaitUntil(() => Info(window).Bounds.Equals(new RECT(work.left, work.top, work.left + work.Width / 2, work.bottom)) && Hand.ModifiersUp,
            "the window snapped to the left half");
        // The worker reads the window back to check the snap landed.
        Settle(TimeSpan.FromMilliseconds(100));
        Assert.Equal(DesktopId(2), Host.WindowVirtualDesktop(window));
    }
}
