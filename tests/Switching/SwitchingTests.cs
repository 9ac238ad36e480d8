using Quaviren.Settings;
using Quaviren.Settings.Animations;
using Quaviren.Telemetry.Analytics.Events;
using Sentry;
using static Quaviren.Tests.Switching.SwitchingWorker;
using static Vanara.PInvoke.User32;

namespace Quaviren.Tests.Switching;

/// <summary>
/// Ctrl+Win+arrow switches one desktop over and Ctrl+Win+Shift+arrow carries the foreground window group along, typed on
/// the stand-in keyboard to the worker on a 2×2 grid: desktops 1 and 2 on top, 3 and 4 below.
/// </summary>
public sealed class SwitchingTests
{
    private static readonly AnimationStyle QuickSlide = new(TimeSpan.FromMilliseconds(300), EasingCurve.EaseOut);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Switching_right_down_left_and_up_goes_round_the_grid_back_to_desktop_1_and_to_its_foreground_window(bool animations)
    {
        using var worker = new SwitchingWorker(settings => (settings.EnableAnimations, settings.SlideHorizontal, settings.SlideVertical) = (animations, QuickSlide, QuickSlide));
        var notes = worker.OpenOtherAppWindow("Notes");

        foreach (var (key, desktop) in new[] { (Right, 2), (Down, 4), (Left, 3), (Up, 1) })
        {
            Type(key, Ctrl, Win);
            if (animations)
            {
                WaitUntil(() => Gliding, $"the glide toward desktop {desktop}");
                // The desktop switches under cover of the glide, which lasts the configured slide.
                Assert.Equal(0.3, (SlidingRoot.OffsetX.Animation ?? SlidingRoot.OffsetY.Animation)!.EndOffset!.Value, 3);
                WaitUntil(() => LandedOn(desktop), $"the glide landing on desktop {desktop}");
            }
            else WaitUntil(() => CurrentDesktop == desktop, $"desktop {desktop}");
        }

        WaitUntil(() => Info(notes).Foreground, "the window left on desktop 1 to have the foreground again");
        Assert.Equal(4, worker.Published.Count(it => animations
            ? it is IAnalyticsEvent.DesktopSwitch.Glide.Started.CarryingNoWindow
            : it is IAnalyticsEvent.DesktopSwitch.CompletedWithoutGlide));
    }

    [Fact]
    public void A_press_mid_glide_extends_it_from_where_it_is_and_one_that_would_leave_the_grid_is_answered_and_ignored()
    {
        var slowSlide = QuickSlide with { Duration = TimeSpan.FromSeconds(1) };
        using var worker = new SwitchingWorker(settings => (settings.SlideHorizontal, settings.SlideVertical) = (slowSlide, slowSlide));

        Type(Right, Ctrl, Win);
        WaitUntil(() => Gliding, "the glide toward desktop 2");
        Type(Down, Ctrl, Win);
        WaitUntil(() => SlidingRoot.OffsetY.Animation?.EndValue == -1080, "the glide to reach on to desktop 4");
        var across = SlidingRoot.OffsetX.Animation!;
        Assert.InRange(across.ValueAt(0), -1919, -1);
        Assert.Equal(-1920, across.EndValue);
        Type(Down, Ctrl, Win);
        WaitUntil(() => worker.Published.OfType<IAnalyticsEvent.DesktopSwitch.RequestToSwitchToDesktopOutsideGridAborted>().Any(), "the press off the grid to be answered");

        Assert.True(Gliding);
        WaitUntil(() => LandedOn(4), "the glide landing on desktop 4");
        Assert.Single(worker.Published.OfType<IAnalyticsEvent.DesktopSwitch.Glide.Started>());
        Assert.Single(worker.Published.OfType<IAnalyticsEvent.DesktopSwitch.GlideExtended>());
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 1)]
    public void At_the_grid_edge_a_switch_wraps_to_the_far_side_or_stays_as_the_settings_say(bool wrap, int reached)
    {
        using var worker = new SwitchingWorker(settings => (settings.WrapAround, settings.SlideHorizontal) = (wrap, QuickSlide));

        Type(Left, Ctrl, Win);

        if (wrap) WaitUntil(() => LandedOn(reached), $"the glide landing on desktop {reached}");
        else WaitUntil(() => worker.Published.OfType<IAnalyticsEvent.DesktopSwitch.RequestToSwitchToDesktopOutsideGridAborted>().Any(), "the switch to be refused");
        Assert.Equal(reached, CurrentDesktop);
    }

    [Fact]
    public void Ctrl_Win_Shift_Right_carries_the_foreground_window_with_its_owner_and_owned_windows_to_desktop_2()
    {
        using var worker = new SwitchingWorker(settings => settings.SlideHorizontal = QuickSlide);
        var other = worker.OpenOtherAppWindow("Other");
        var editor = worker.OpenOtherAppWindow("Editor");
        // The editor's find dialog, owned by it, is the foreground window.
        using var find = CreateWindowEx(0, "STATIC", "Find", WindowStyles.WS_POPUP | WindowStyles.WS_VISIBLE, 300, 300, 200, 100, editor);
        Assert.True(Info(find).Foreground);
        var measured = new List<SentryMetric>();

        using (SentrySdk.Init(options =>
        {
            (options.Dsn, options.EnableMetrics, options.SendClientReports) = ("https://key@sentry.invalid/1", true, false);
            options.SetBeforeSendMetric(metric => { lock (measured) measured.Add(metric); return null; });
        }))
        {
            Type(Right, Ctrl, Win, Shift);
            WaitUntil(() => LandedOn(2), "the glide landing on desktop 2");
            SentrySdk.Flush(TimeSpan.FromSeconds(5));
        }

        // The switch metric measured the press to the start of the glide that carries a window.
        Assert.True(Assert.Single(measured).TryGetAttribute<string>("carrying-foreground-window", out var carrying) && carrying == "yes");
        Assert.Equal([DesktopId(2), DesktopId(2), DesktopId(1)], new[] { editor, find.DangerousGetHandle(), other }.Select(it => Info(it).VirtualDesktopId));
        WaitUntil(() => Info(editor).Foreground, "the carried window to have the foreground");
    }

    [Fact]
    public void An_unbound_chord_does_nothing_and_the_open_overlay_suppresses_a_bound_one()
    {
        using var worker = new SwitchingWorker(settings => (settings.SwitchRight, settings.EnableAnimations) = (default(KeyChord), false));

        Type(Right, Ctrl, Win);
        Type(0x20, Shift, Win);
        Idle(TimeSpan.FromMilliseconds(300));
        Type(Down, Ctrl, Win);
        Idle(TimeSpan.FromMilliseconds(300));
        Assert.Equal(1, CurrentDesktop);
        Assert.DoesNotContain(worker.Published, it => it is IAnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver);

        // Closed the way it was opened, the overlay lets the same chord through again.
        Type(0x20, Shift, Win);
        Idle(TimeSpan.FromMilliseconds(300));
        Type(Down, Ctrl, Win);
        WaitUntil(() => CurrentDesktop == 3, "desktop 3");
    }
}
