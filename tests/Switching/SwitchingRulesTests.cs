using Avalonia.Input;
using AssertionFailedException = Compze.Contracts.AssertionFailedException;
using Quaviren.Core.Input.Hooks;
using Quaviren.Foundation;
using Quaviren.Geometry;
using Quaviren.Input;
using Quaviren.Input.Hotkeys;
using Quaviren.Settings;
using Quaviren.Settings.Animations;
using Quaviren.SwitchAnimation;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Input;
using Vanara.Windows.Host;
using Vortice.InMemory;
using VorticeEX.DirectCompositionEX;
using static Vanara.PInvoke.User32;

namespace Quaviren.Tests.Switching;

/// <summary>The rules a switch rests on: steps on the grid, the glide's path and motion, and which chord a press is.</summary>
public sealed class SwitchingRulesTests
{
    [Fact]
    public void A_step_keeps_to_its_row_or_column_and_at_an_edge_wraps_to_the_far_side_or_stays_and_a_route_extends_the_same_way()
    {
        // 0 1 2
        // 3 4 5
        var grid = new GridShape(2, 3);
        Assert.Equal([1, 4, 2, 2, 0, 5, 1, 0], new[]
        {
            grid.Neighbor(0, Direction.Right, wrap: false), grid.Neighbor(1, Direction.Down, wrap: false),
            grid.Neighbor(2, Direction.Right, wrap: false), grid.Neighbor(2, Direction.Up, wrap: false),
            grid.Neighbor(2, Direction.Right, wrap: true), grid.Neighbor(3, Direction.Left, wrap: true),
            grid.Neighbor(4, Direction.Down, wrap: true), grid.Neighbor(3, Direction.Up, wrap: true),
        });

        var route = new DesktopSwitchRoute(0, grid);
        Assert.Equal([true, true, false, true, true], new[]
        {
            route.Extend(Direction.Right, wrap: false), route.Extend(Direction.Right, wrap: false),
            route.Extend(Direction.Right, wrap: false), route.Extend(Direction.Right, wrap: true), route.Extend(Direction.Up, wrap: true),
        });
        Assert.Equal((0, 3), (route.Origin, route.Target));
        // On a single row, wrapping up or down comes back to where it started: no step.
        Assert.False(new DesktopSwitchRoute(1, new GridShape(1, 3)).Extend(Direction.Up, wrap: true));
    }

    [Fact]
    public void The_glide_path_lays_each_desktop_a_screen_on_from_the_last_and_keeps_a_revisited_one_where_it_first_was()
    {
        var path = new DesktopSwitchGlidePath(0, new ScreenSize(1920, 1080));
        path.ExtendTo(Direction.Right, 1);
        path.ExtendTo(Direction.Down, 3);
        path.ExtendTo(Direction.Up, 1);

        Assert.Equal([new(0, 0), new(1920, 0), new(1920, 1080), new(1920, 0)], path.Placements);
        Assert.Equal(new ScreenOffset(1920, 1080), path.PlacementOf(3));
    }

    [Fact]
    public void A_glide_cruises_to_its_last_leg_and_eases_into_it_from_the_cruise_speed_and_knows_where_it_is_at_every_moment()
    {
        using var device = new CompositionDevice();
        var easing = new EasingCurve(1, 0);
        // At these top speeds a screen's width or height takes 0.1 s cruising, and three times as long as the last leg.
        var motion = new GlideMotion([new(0, 0), new(0, 0), new(-1920, 0), new(-1920, -1080)], 19200, 10800, easing, easing, device);

        Assert.Equal(TimeSpan.FromSeconds(0.4), motion.Duration);
        using var across = motion.BuildHorizontalOffset();
        using var down = motion.BuildVerticalOffset();
        var (x, y) = (across.Curve(), down.Curve());
        Assert.Equal([-960, -1920, -1920], new[] { x.ValueAt(0.05), x.ValueAt(0.1), x.ValueAt(0.4) }.Select(it => Math.Round(it)));
        // The last leg starts at the cruise speed, not the easing's own start speed, and comes to rest on the last waypoint.
        Assert.Equal((-10800, 0.1), (y.Segments[^1].Linear, y.Segments[^1].BeginOffset));
        var eased = -1080 * (easing with { StartSpeed = 3 }).ProgressAt(0.5);
        Assert.Equal([0, eased, -1080], new[] { y.ValueAt(0.1), y.ValueAt(0.25), y.ValueAt(0.4) }.Select(it => Math.Round(it, 1)));

        Assert.Equal([new(-960, 0), new(-1920, 0), new(-1920, -1080)], Rounded(motion.RemainingWaypointsAt(TimeSpan.FromSeconds(0.05))));
        Assert.Equal([new(-1920, Math.Round(eased, 1)), new(-1920, -1080)], Rounded(motion.RemainingWaypointsAt(TimeSpan.FromSeconds(0.25))));
        // Past the end the glide rests on the last waypoint.
        Assert.Equal(new ScreenOffset(-1920, -1080), motion.RemainingWaypointsAt(TimeSpan.FromSeconds(2)).Distinct().Single());

        // A lone leg eases from its easing's own start speed over three cruise times.
        using var alone = new GlideMotion([new(0, 0), new(-1920, 0)], 19200, 10800, easing, easing, device).BuildHorizontalOffset();
        Assert.Equal(-6400, alone.Curve().Segments[^1].Linear, 2);
        Assert.Equal(0.3, alone.Curve().EndOffset!.Value, 6);
    }

    [Fact]
    public void A_press_is_a_chord_only_with_exactly_its_modifiers_held_and_an_unbound_chord_is_no_press_at_all()
    {
        var switchRight = KeyChord.CtrlWin(Key.Right);
        var ctrlWin = new ModifierSet(Ctrl: true, Win: true);

        Assert.True(new KeyStroke(0x27, ctrlWin, IsPress: true, IsInjected: false).Matches(switchRight));
        Assert.False(new KeyStroke(0x27, ctrlWin with { Shift = true }, IsPress: true, IsInjected: false).Matches(switchRight));
        Assert.False(new KeyStroke(0x25, ctrlWin, IsPress: true, IsInjected: false).Matches(switchRight));
        Assert.False(new KeyStroke(0, new ModifierSet(), IsPress: true, IsInjected: false).Matches(default));
    }

    [Fact]
    public void Held_modifiers_are_the_key_state_until_the_hook_tally_is_installed_and_then_the_tally_alone()
    {
        using var inputState = IInputState.InstallForCurrentTestContext(new Win32InputState());
        var held = new PhysicallyHeldModifiers();
        DesktopHost.Current.KeyDown((int)VK.VK_LCONTROL);
        try
        {
            Assert.Equal(new ModifierSet(Ctrl: true), held.Current);

            // The hook swallowed a Win press, so the system never saw it; the hook's tally still holds it.
            var tally = new HeldModifierKeys();
            tally.Observe((int)VK.VK_LWIN, isPress: true);
            tally.PressWasHiddenFromOs((int)VK.VK_LWIN);
            held.SeeThroughSwallowedModifierKeys(tally);
            Assert.Equal(new ModifierSet(Win: true), held.Current);
            Assert.Throws<AssertionFailedException>(() => held.SeeThroughSwallowedModifierKeys(new HeldModifierKeys()));
        }
        finally
        {
            DesktopHost.Current.KeyUp((int)VK.VK_LCONTROL);
        }
    }

    private static IEnumerable<ScreenOffset> Rounded(IEnumerable<ScreenOffset> offsets) =>
        offsets.Select(it => new ScreenOffset(Math.Round(it.Right, 1), Math.Round(it.Down, 1)));
}
