using Quaviren.Tests.Supervisor;
using Quaviren.Tests.Switching;
using Quaviren.WindowsSubstrate.Abstractions.Settings;
using Vanara.PInvoke;
using Vanara.Windows.Host;

namespace Quaviren.Tests.WindowManagement;

/// <summary>
/// Alt+Win and Ctrl+Win on the real desktop: the worker with its window gestures turned on, another app's window at
/// 200,150 800×600 under the cursor, the user's hand on the stand-in keyboard and mouse, and the window's bounds read
/// back from the stand-in desktop. Snaps are the stand-in shell's answer to the Win+arrow keys the worker sends.
/// </summary>
public sealed class DesktopGestureTests
{
    private static DesktopHost Host => DesktopHost.Current;

    private static RECT Work => Host.Monitors[0].WorkArea;

    [Fact]
    public void Alt_Win_left_drag_moves_right_drag_resizes_and_the_wheel_steps_the_size_of_the_window_under_the_cursor()
    {
        using var worker = WorkerWithGestures();
        var window = worker.OpenOtherAppWindow("Notes");
        using (Hand.Holding(Hand.Alt, Hand.Win))
        {
            Hand.Drag(MouseButton.Left, from: new POINT(600, 450), to: new POINT(700, 500));
            WaitForBounds(window, new RECT(300, 200, 1100, 800));
            // The bottom-right third of the window: its bottom-right corner follows the cursor.
            Hand.Drag(MouseButton.Right, from: new POINT(1050, 750), to: new POINT(1150, 850));
            WaitForBounds(window, new RECT(300, 200, 1200, 900));
            Host.MouseWheel(120);
            SwitchingWorker.WaitUntil(() => SwitchingWorker.Info(window).Maximized, "the window maximized");
            Host.MouseWheel(-120);
            WaitForBounds(window, new RECT(300, 200, 1200, 900));
        }
        Assert.False(SwitchingWorker.Info(window).Maximized);
    }

    [Fact]
    public void An_Alt_Win_click_snaps_the_window_to_the_cell_of_it_that_was_clicked_and_the_centre_of_a_maximized_one_floats_it()
    {
        using var worker = WorkerWithGestures();
        var window = worker.OpenOtherAppWindow("Notes");
        var work = Work;
        var middleX = work.left + work.Width / 2;

        using (Hand.Holding(Hand.Alt, Hand.Win)) Hand.Click(280, 450);
        WaitForSnap(window, new RECT(work.left, work.top, middleX, work.bottom));
        // Now the left half: its top-right cell.
        using (Hand.Holding(Hand.Alt, Hand.Win)) Hand.Click(middleX - 60, work.top + 100);
        WaitForSnap(window, new RECT(middleX, work.top, work.right, work.top + work.Height / 2));
        // Its centre cell maximizes it; the centre of the maximized window floats it, centred, at 60 % of the work area.
        using (Hand.Holding(Hand.Alt, Hand.Win)) Hand.Click(middleX + work.Width / 4, work.top + work.Height / 4);
        WaitForSnap(window, work);
        using (Hand.Holding(Hand.Alt, Hand.Win)) Hand.Click(middleX, work.top + work.Height / 2);
        SwitchingWorker.WaitUntil(() => !SwitchingWorker.Info(window).Maximized, "the window floating");
        SwitchingWorker.Idle(TimeSpan.FromMilliseconds(100));
        var floating = SwitchingWorker.Info(window).Bounds;
        Assert.Equal((work.left + work.Width / 5, work.top + work.Height / 5, work.Width * 3 / 5), (floating.left, floating.top, floating.Width));
    }

    [Fact]
    public void A_Ctrl_Win_click_snaps_the_window_to_the_third_of_it_that_was_clicked()
    {
        using var worker = WorkerWithGestures();
        var window = worker.OpenOtherAppWindow("Notes");
        var work = Work;
        var third = work.Width / 3;

        using (Hand.Holding(Hand.Ctrl, Hand.Win)) Hand.Click(280, 450);
        WaitForSnap(window, new RECT(work.left, work.top, work.left + third, work.bottom));
        // Now the left third: its middle.
        using (Hand.Holding(Hand.Ctrl, Hand.Win)) Hand.Click(work.left + third / 2, work.top + work.Height / 2);
        WaitForSnap(window, new RECT(work.left + third, work.top, work.left + 2 * third, work.bottom));
    }

    [Fact]
    public void Tapping_Ctrl_Win_brings_up_the_picker_over_the_window_whose_zone_click_snaps_it_and_Esc_or_a_click_outside_dismisses_it()
    {
        using var worker = WorkerWithGestures();
        var window = worker.OpenOtherAppWindow("Notes");
        var work = Work;
        var bottomHalf = new RECT(work.left, work.top + work.Height / 2, work.right, work.bottom);

        Host.MouseMoveTo(600, 450);
        Hand.Tap(Hand.Ctrl, Hand.Win);
        WaitForPickerOver(new RECT(200, 150, 1000, 750));
        // The picker's bottom band.
        Hand.Click(600, 700);
        WaitForSnap(window, bottomHalf);
        WaitForPickerOver(null);

        Hand.Tap(Hand.Ctrl, Hand.Win);
        WaitForPickerOver(bottomHalf);
        Hand.Type(Hand.Escape);
        WaitForPickerOver(null);

        Hand.Tap(Hand.Ctrl, Hand.Win);
        WaitForPickerOver(bottomHalf);
        Hand.Click(600, work.top + 100);
        WaitForPickerOver(null);
        SwitchingWorker.Idle(TimeSpan.FromMilliseconds(200));
        Assert.Equal(bottomHalf, SwitchingWorker.Info(window).Bounds);
    }

    [Fact]
    public void The_snap_waits_while_any_modifier_is_held_and_happens_when_the_last_is_let_go_with_snap_suggestions_off_meanwhile()
    {
        using var worker = WorkerWithGestures();
        var window = worker.OpenOtherAppWindow("Notes");
        var suggestions = worker.Resolve<ISnapSuggestionsSetting>();
        var work = Work;
        var unsnapped = new RECT(200, 150, 1000, 750);

        Host.KeyDown(Hand.Alt);
        Host.KeyDown(Hand.Win);
        Hand.Click(280, 450);
        WaitAWhile();
        Assert.Equal(unsnapped, SwitchingWorker.Info(window).Bounds);
        Host.KeyUp(Hand.Alt);
        WaitAWhile();
        Assert.Equal(unsnapped, SwitchingWorker.Info(window).Bounds);
        Host.KeyUp(Hand.Win);

        WaitForSnap(window, new RECT(work.left, work.top, work.left + work.Width / 2, work.bottom));
        // Windows' own suggestions stay off while the worker snaps and come back a little after.
        Assert.False(suggestions.IsOn);
        SwitchingWorker.WaitUntil(() => suggestions.IsOn, "the snap suggestions back on");
    }

    private static SwitchingWorker WorkerWithGestures() => new(it => it.ControlWindowsWithAltWinMouse = true);

    private static void WaitAWhile() => SwitchingWorker.Idle(TimeSpan.FromMilliseconds(300));

    private static void WaitForBounds(HWND window, RECT bounds) =>
        SwitchingWorker.WaitUntil(() => SwitchingWorker.Info(window).Bounds.Equals(bounds), $"the window at {bounds}");

    /// <summary>
    /// Waits until the window is snapped to <paramref name="bounds"/> and the keys the worker sent for it are all up, and a
    /// little longer, while the worker reads the window back to check the snap landed.
    /// </summary>
    private static void WaitForSnap(HWND window, RECT bounds)
    {
        SwitchingWorker.WaitUntil(() => SwitchingWorker.Info(window).Bounds.Equals(bounds) && Hand.ModifiersUp, $"the window snapped to {bounds}");
        SwitchingWorker.Idle(TimeSpan.FromMilliseconds(100));
    }

    /// <summary>Waits until the snap picker is shown over <paramref name="over"/>, or, for null, until none is shown.</summary>
    private static void WaitForPickerOver(RECT? over) =>
        SwitchingWorker.WaitUntil(() =>
        {
            var shown = HeadlessUi.OpenWindows.Where(it => it.Title == "Quaviren snap zones").Distinct().ToList();
            return over is not { } rect
                ? shown.Count == 0
                : shown.Count == 1 && shown[0].Position == new Avalonia.PixelPoint(rect.left, rect.top) &&
                  (int)shown[0].Width == rect.Width && (int)shown[0].Height == rect.Height;
        }, over is null ? "no snap picker" : $"the snap picker over {over}");
}
