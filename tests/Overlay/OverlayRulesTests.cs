using System.Collections;
using Quaviren.Desktops;
using Quaviren.Desktops.Grid;
using Quaviren.Geometry;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Overlay;
using Quaviren.Overlay.Composition.Zoom;
using Quaviren.Overlay.Interaction.KeyboardBased;
using Quaviren.Overlay.Interaction.MouseBased.DragActions;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.PerMonitor;
using Quaviren.Overlay.Interaction.MouseBased.DragActions.Stitched;
using Quaviren.Tests.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Tests.Overlay;

/// <summary>
/// The rules the overview grids rest on: where the focus ring steps, what a search matches, how the zoom maps the screen,
/// what a drop carries where and how a window changes monitors.
/// </summary>
public sealed class OverlayRulesTests
{
    [Fact]
    public void The_focus_ring_starts_where_the_grid_starts_it_then_steps_to_the_next_cell_wrapping_or_staying_at_edges_and_skipping_empty_cells()
    {
        // One row of four, wrapping: the first arrow shows the ring at the start whatever its direction.
        var row = new Cells(previews: 4, start: 2);
        var onRow = new KeyboardNavigation(row, new GridShape(1, 4), wrap: true, controller: null!);
        Assert.Equal([2, 3, 0, 3, 3], Steps(row, onRow, Direction.Up, Direction.Right, Direction.Right, Direction.Left, Direction.Down));

        // One column of three, not wrapping: at the ends the ring stays.
        var column = new Cells(previews: 3, start: 0);
        var onColumn = new KeyboardNavigation(column, new GridShape(3, 1), wrap: false, controller: null!);
        Assert.Equal([0, 0, 1, 2, 2, 2], Steps(column, onColumn, Direction.Left, Direction.Up, Direction.Down, Direction.Down, Direction.Down, Direction.Right));

        // 2×3 with five desktops: the sixth cell has no preview, so the ring stays rather than stepping onto it.
        var partial = new Cells(previews: 5, start: 2);
        var onPartial = new KeyboardNavigation(partial, new GridShape(2, 3), wrap: true, controller: null!);
        Assert.Equal([2, 2, 1, 4, 4, 3], Steps(partial, onPartial, Direction.Down, Direction.Down, Direction.Left, Direction.Down, Direction.Right, Direction.Left));
    }

    [Fact]
    public void A_search_matches_a_desktop_by_its_number_or_any_part_of_its_name_whatever_the_case()
    {
        var named = new DesktopLabel(3, "Mail and Chat");
        Assert.Equal([true, true, true, true, false], new[] { "3", "mail", "D CH", "3  M", "4" }.Select(named.Matches));
        var unnamed = new DesktopLabel(12, "");
        Assert.Equal([true, true, false], new[] { "1", "12", "Desktop" }.Select(unnamed.Matches));
    }

    [Fact]
    public void The_zoom_projects_the_virtual_screen_onto_the_overlay_and_fits_a_previews_content_exactly_onto_its_area()
    {
        // A 1280×1024 monitor left of and above a 1920×1080 primary: the virtual screen is 3200×1224 from (-1280, -144).
        var left = new Monitor(new ScreenRect(new ScreenPoint(-1280, -144), new ScreenSize(1280, 1024)), default, IsPrimary: false);
        var primary = new Monitor(new ScreenRect(new ScreenPoint(0, 0), new ScreenSize(1920, 1080)), default, IsPrimary: true);
        var screen = new VirtualScreen(ScreenRect.FromEdges(-1280, -144, 1920, 1080), [left, primary]);
        var projection = new OverlayProjection(screen, new OverlayRect(new OverlayPoint(0, 0), new OverlaySize(1600, 612)));
        Assert.Equal(new OverlayRect(new OverlayPoint(640, 72), new OverlaySize(960, 540)), projection.Project(primary.Bounds));
        Assert.Equal(new OverlayRect(new OverlayPoint(0, 0), new OverlaySize(640, 512)), projection.Project(left.Bounds));

        var content = new OverlayRect(new OverlayPoint(700, 100), new OverlaySize(240, 135));
        var area = projection.Project(primary.Bounds);
        var fit = ZoomFit.FillingWith(content, area);
        Assert.Equal((area.Left, area.Top), (content.Left * fit.Scale.Horizontal + fit.OffsetRight, content.Top * fit.Scale.Vertical + fit.OffsetDown));
        Assert.Equal((area.Right, area.Bottom), (content.Right * fit.Scale.Horizontal + fit.OffsetRight, content.Bottom * fit.Scale.Vertical + fit.OffsetDown));
        // Content with no size is left unscaled.
        Assert.Equal(PerAxisScale.Identity, ZoomFit.FillingWith(new OverlayRect(content.TopLeft, new OverlaySize(0, 0)), area).Scale);
    }

    [Fact]
    public void A_drop_carries_the_whole_desktop_in_place_a_panel_onto_the_release_monitor_a_window_with_its_owned_windows_and_a_swap_both_ways()
    {
        using var worker = new OverlayWorker(1, 2, new RECT(1920, 0, 3200, 1024));
        var onLeft = worker.OpenWindow(1, "Left", 100, 100, 600, 400);
        var onRight = worker.OpenWindow(1, "Right", 2000, 100, 600, 400);
        var dialog = worker.OpenDialog(onRight, 2100, 200, 300, 200);
        var other = worker.OpenWindow(2, "Other", 300, 300, 500, 300);
        var (leftPoint, rightPoint) = (new ScreenPoint(500, 500), new ScreenPoint(2500, 500));
        // The registry learns of the windows and their desktops from the window events, after they open.
        OverlayWorker.WaitUntil(() => worker.Resolve<DesktopGrid>().Desktops is var known && known[0].Windows().Count == 3 && known[1].Windows().Count == 1,
            "the windows of desktops 1 and 2 are known");

        HeadlessUi.Run(() =>
        {
            var desktops = worker.Resolve<DesktopGrid>().Desktops;
            var screen = worker.Resolve<VirtualScreen>();
            DropOutcome Plan(DragUnit unit, ScreenPoint grabbedAt, ScreenPoint releasedAt, bool swap) =>
                new DropPlan(new DesktopDrop(desktops[0], desktops[1], grabbedAt, releasedAt, unit, swap), desktops[0], desktops[1], screen).Outcome;

            var whole = Plan(new WholeDesktopDragUnit(), leftPoint, rightPoint, swap: true);
            Assert.Equal(Set(onLeft, onRight, dialog), Set(whole.Target));
            Assert.Equal(Set(other), Set(whole.Source));
            Assert.Equal(default, whole.Target.SettleDisplacement);

            var panel = Plan(new DesktopMonitorDragUnit(), rightPoint, leftPoint, swap: true);
            Assert.Equal(Set(onRight, dialog), Set(panel.Target));
            Assert.Equal(Set(other), Set(panel.Source));
            Assert.Equal((new ScreenOffset(-1920, 0), new ScreenOffset(1920, 0)), (panel.Target.SettleDisplacement, panel.Source.SettleDisplacement));
            Assert.Equal(default, Plan(new DesktopMonitorDragUnit(), rightPoint, rightPoint with { Down = 900 }, swap: false).Target.SettleDisplacement);

            var window = desktops[0].Windows().Single(it => it.Handle.Hwnd == onRight);
            var group = Plan(new SingleWindowDragUnit(desktops[0].OwnerGroupOf(window)), rightPoint, leftPoint, swap: false);
            Assert.Equal(Set(onRight, dialog), Set(group.Target));
            Assert.Empty(group.Source.Windows);
        });
    }

    [Fact]
    public void A_window_changing_monitors_keeps_its_place_in_the_work_area_as_a_share_of_the_room_left_and_shrinks_only_to_fit()
    {
        var wide = new Monitor(Rect(0, 0, 1920, 1080), Rect(0, 0, 1920, 1040), IsPrimary: true);
        var small = new Monitor(Rect(1920, 0, 1280, 1024), Rect(1920, 0, 1280, 976), IsPrimary: false);
        var portrait = new Monitor(Rect(-1080, -400, 1080, 1920), Rect(-1080, -400, 1080, 1872), IsPrimary: false);

        Assert.Equal(Rect(2260, 288, 600, 400), new MonitorTranslation(wide, small).Reposition(Rect(660, 320, 600, 400)));
        // Flush with the far edges it stays flush with them.
        Assert.Equal(Rect(-600, 1072, 600, 400), new MonitorTranslation(wide, portrait).Reposition(Rect(1320, 640, 600, 400)));
        // Wider than the destination: as wide as it, and its top keeps its share of the room.
        Assert.Equal(Rect(1920, 38, 1280, 900), new MonitorTranslation(wide, small).Reposition(Rect(100, 70, 1600, 900)));
        Assert.Equal(Rect(660, 320, 600, 400), new MonitorTranslation(small, small).Reposition(Rect(660, 320, 600, 400)));
    }

    private static ScreenRect Rect(double left, double top, double width, double height) => new(new ScreenPoint(left, top), new ScreenSize(width, height));

    private static nint[] Set(params HWND[] windows) => [.. windows.Select(it => it.DangerousGetHandle()).Order()];

    private static nint[] Set(DropArrivals arrivals) => Set([.. arrivals.Windows.Select(it => it.Handle.Hwnd)]);

    /// <summary>The cell the focus ring is on after each arrow.</summary>
    private static int?[] Steps(Cells cells, KeyboardNavigation navigation, params Direction[] arrows) =>
        [.. arrows.Select(arrow =>
        {
            navigation.MoveFocus(arrow);
            return cells.Focused;
        })];

    /// <summary>A grid's cells as keyboard navigation sees them: how many hold a preview, where the ring starts, where it is drawn.</summary>
    private sealed class Cells(int previews, int start) : IKeyboardNavigableGrid, IReadOnlyList<DesktopMonitorListPreview>
    {
        private int _lastRead;

        public int? Focused { get; private set; }

        public IReadOnlyList<DesktopMonitorListPreview> PreviewsByGridIndex => this;

        public int FocusRingStartIndex => start;

        public int Count => previews;

        /// <summary>The ring is drawn round the preview last read; the cells hold no preview objects, only their places.</summary>
        public DesktopMonitorListPreview this[int index]
        {
            get
            {
                _lastRead = index;
                return null!;
            }
        }

        public void ShowFocus(DesktopMonitorListPreview preview) => Focused = _lastRead;

        public void HideFocus() => Focused = null;

        public void ShowSearch(string query) { }

        public void HideSearch() { }

        public IEnumerator<DesktopMonitorListPreview> GetEnumerator() => throw new NotSupportedException();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
