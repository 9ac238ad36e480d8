using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Tests.Core;
using Quaviren.Tests.WindowsShellFacade;
using Quaviren.WindowManagement;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Input;
using Quaviren.WindowsSubstrate.VirtualScreenSpace;
using static Quaviren.WindowManagement.Snapping.SnapZone;

namespace Quaviren.Tests.WindowManagement;

/// <summary>
/// The rules of window management: the keys routed between snap zones, the zone read back from a window, the cells the
/// maps give, and when a modifier pair counts as a tap.
/// </summary>
public sealed class WindowManagementRulesTests
{
    /// <summary>Every zone the detection reads a window in (a third reads as the half or band its edges meet).</summary>
    private static readonly SnapZone[] ReadableZones =
        [Unsnapped, Maximized, VerticallyMaximized, LeftEdge, RightEdge, TopEdge, BottomEdge, TopLeft, TopRight, BottomLeft, BottomRight];

    [Fact]
    public void The_router_gives_the_shell_keys_from_the_zone_a_window_is_in_to_the_target_and_has_a_route_to_every_map_target()
    {
        Assert.Equal("Win down, Right, Up, Win up", Keys(Unsnapped, TopRight));
        Assert.Equal("Win down, Alt down, Right, Win up, Alt up", Keys(LeftEdge, CenterColumnThird));
        Assert.Equal("Win down, Up, Up, Left, Win up", Keys(BottomRight, TopLeft));
        Assert.Equal("Win down, Down, Shift down, Up, Shift up, Win up", Keys(Maximized, VerticallyMaximized));
        Assert.Equal("", Keys(TopLeft, TopLeft));

        var targets = new SnapMap[] { new HalvesAndQuartersMap(), new EdgesAndThirdsMap() }
            .SelectMany(map => map.Cells).Select(cell => cell.TargetZone).OfType<SnapZone>().Distinct().ToList();
        Assert.Equal(13, targets.Count);
        foreach (var from in ReadableZones)
        foreach (var to in targets)
            SnapZoneRouter.RouteBetween(from, to);
        Assert.Throws<InvalidOperationException>(() => SnapZoneRouter.RouteBetween(CenterColumnThird, LeftEdge));
    }

    [Fact]
    public void A_window_the_shell_snapped_is_read_in_the_zone_its_edges_meet_and_once_moved_as_unsnapped()
    {
        using var desktop = new StandInDesktop();
        var registry = StandInRegistry.Install(desktop);
        desktop.Keep(VirtualScreen.InstallForCurrentTestContext(OsVirtualScreenReading.Take()));
        desktop.OpenOtherAppWindow("Snapping rules", 200, 150, 800, 600);
        var window = registry.MovableManagedWindowAt(new ScreenPoint(600, 450))!;
        Assert.Equal(Unsnapped, window.CurrentSnapZone);

        (SnapZone To, SnapZone? ReadAs)[] moves =
        [
            (LeftEdge, LeftEdge), (TopRight, TopRight), (BottomEdge, BottomEdge), (BottomLeft, BottomLeft),
            (LeftEdgeThird, LeftEdge), (CenterColumnThird, VerticallyMaximized), (RightEdge, RightEdge), (Maximized, Maximized),
        ];
        foreach (var (to, readAs) in moves)
        {
            foreach (var keystroke in SnapZoneRouter.RouteBetween(window.CurrentSnapZone!.Value, to).Keystrokes)
                keystroke.Inject(new InputInjector());
            Assert.True(StandInDesktop.Host.WaitForInputIdle(TimeSpan.FromSeconds(5)));
            Assert.Equal((to, readAs), (to, window.CurrentSnapZone));
        }

        // Restored and laid over the left half by the app itself: its edges meet the work area's, but the shell did not
        // arrange it.
        SnapZoneRouter.RouteBetween(Maximized, Unsnapped).Keystrokes.ToList().ForEach(it => it.Inject(new InputInjector()));
        Assert.True(StandInDesktop.Host.WaitForInputIdle(TimeSpan.FromSeconds(5)));
        var work = VirtualScreen.Current.MonitorOf(window.Bounds).WorkArea;
        window.SetBounds(work.SubRect(LeftEdge.UnitRegion));
        Assert.Equal(Unsnapped, window.CurrentSnapZone);
    }

    [Fact]
    public void The_halves_and_quarters_map_and_the_edges_and_thirds_map_give_the_cell_under_a_point_by_thirds_of_the_window()
    {
        // 300 square from 100,100: the third lines are at 200 and 300, and a point on one lies in the middle.
        var rect = new ScreenRect(new ScreenPoint(100, 100), new ScreenSize(300, 300));
        var halvesAndQuarters = new HalvesAndQuartersMap();
        var edgesAndThirds = new EdgesAndThirdsMap();
        (SnapMap Map, double X, double Y, SnapZone? Zone)[] cells =
        [
            (halvesAndQuarters, 150, 150, TopLeft), (halvesAndQuarters, 250, 150, VerticallyMaximized), (halvesAndQuarters, 350, 150, TopRight),
            (halvesAndQuarters, 150, 250, LeftEdge), (halvesAndQuarters, 250, 250, Maximized), (halvesAndQuarters, 350, 250, RightEdge),
            (halvesAndQuarters, 150, 350, BottomLeft), (halvesAndQuarters, 250, 350, null), (halvesAndQuarters, 350, 350, BottomRight),
            (halvesAndQuarters, 200, 300, Maximized), (halvesAndQuarters, 199, 301, BottomLeft),
            (edgesAndThirds, 350, 150, TopEdge), (edgesAndThirds, 150, 350, BottomEdge), (edgesAndThirds, 150, 250, LeftEdgeThird),
            (edgesAndThirds, 250, 250, CenterColumnThird), (edgesAndThirds, 350, 250, RightEdgeThird),
            (edgesAndThirds, 200, 200, CenterColumnThird), (edgesAndThirds, 300, 300, CenterColumnThird), (edgesAndThirds, 250, 199, TopEdge),
        ];
        foreach (var (map, x, y, zone) in cells)
            Assert.Equal((map.GetType().Name, x, y, zone), (map.GetType().Name, x, y, map.CellAt(rect, new ScreenPoint(x, y))?.TargetZone));

        // The whole-area cell pictures a window that already fills it as a centred floating one.
        var centre = halvesAndQuarters.CellAt(rect, new ScreenPoint(250, 250))!.Value;
        Assert.Equal(Maximized.UnitRegion, halvesAndQuarters.PictureOf(centre, targetWindowIsMaximized: false));
        Assert.Equal(ManagedWindow.CenteredFloatingUnitRegion, halvesAndQuarters.PictureOf(centre, targetWindowIsMaximized: true));
    }

    [Fact]
    public void A_modifier_pair_is_a_tap_when_both_go_down_and_one_comes_up_within_half_a_second_with_nothing_else_pressed()
    {
        using var inputState = IInputState.InstallForCurrentTestContext(new Win32InputState());
        using var hookThread = new InputHookThread();
        var taps = 0;
        using var tap = new ModifierPairTap(ChordModifier.Alt, ChordModifier.Windows, maskMenuArming: true, onTapped: () => taps++,
            onAnyKeyPressed: () => { }, onAnyKeyReleased: () => { }, hookThread, new SetWindowsHookExInputHooks(), new InputInjector());

        // The key the tap injects to keep Alt from arming the window menu arrives while the pair is down.
        using (Hand.Holding(Hand.Alt, Hand.Win)) Assert.True(StandInDesktop.Host.WaitForInputIdle(TimeSpan.FromSeconds(5)));
        Assert.Equal(1, taps);
        using (Hand.Holding(Hand.Alt, Hand.Win)) Thread.Sleep(600);
        Assert.Equal(1, taps);
        using (Hand.Holding(Hand.Alt, Hand.Win)) Hand.Type(0x41);
        Assert.Equal(1, taps);
        using (Hand.Holding(Hand.Alt, Hand.Win)) tap.MarkUsedByMouse();
        Assert.Equal(1, taps);
        // A key let go of before the pair goes down spoils nothing; the first of the pair to come up fires it, once.
        Hand.Type(0x41);
        Hand.Tap(Hand.Alt, Hand.Win);
        Assert.Equal(2, taps);
    }

    private static string Keys(SnapZone from, SnapZone to) => string.Join(", ", SnapZoneRouter.RouteBetween(from, to).Keystrokes);
}
