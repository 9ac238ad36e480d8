using Avalonia.Input;
using Quaviren.Composition;
using Quaviren.Overlay;
using Quaviren.Overlay.PerMonitor;
using Quaviren.Overlay.Stitched;
using Quaviren.Tests.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;
using static Quaviren.Tests.Overlay.OverlayWorker;
using AvaloniaKey = Avalonia.Input.Key;

namespace Quaviren.Tests.Overlay;

/// <summary>The overview grids: opened and closed from the keyboard, a preview clicked, the keyboard and search in them.</summary>
public sealed class OverviewGridTests
{
    [Fact]
    public void Win_Shift_Space_zooms_the_stitched_grid_open_with_a_badged_preview_a_desktop_and_the_chord_or_Esc_closes_it()
    {
        using var worker = new OverlayWorker(2, 3, configure: settings => settings.OverlayOpenZoom = settings.OverlayOpenZoom with { Duration = TimeSpan.FromSeconds(2) });
        Type(Space, Win, Shift);

        // It opens zoomed onto the current desktop and zooms out to the grid.
        var zoom = worker.Scene.Children[0].Children[0].Transform!.Element(0, 0);
        Assert.True(zoom.IsAnimated && zoom.Animation!.ValueAt(0) > 2.5 && zoom.Animation.EndValue == 1);
        WaitUntil(() => worker.Scene.Children.Count == 6 + 2, "the open zoom has landed");
        var badges = worker.Resolve<CompositionContentFactory>();
        foreach (var preview in Grid.Previews)
            Assert.Equal(badges.BitmapSurface($"desktopbadge:{preview.Desktop.Label.Caption}", () => throw new InvalidOperationException()).NativePointer,
                worker.Scene.Children.Single(it => it.NativePointer == preview.Visual.Root.NativePointer).Children[^1].Content!.NativePointer);
        Assert.Equal(Enumerable.Range(1, 6), Grid.Previews.Select(it => it.Desktop.Index));

        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is null, "the chord has closed the grid");
        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is not null && worker.Scene.Children.Count == 8, "the grid is open again");
        PressInOverlay(AvaloniaKey.Escape, PhysicalKey.Escape);
        WaitUntil(() => OpenOverlay is null, "Esc has closed the grid");
    }

    [Fact]
    public void While_a_grid_is_open_the_Win_key_shell_shortcuts_and_other_chords_are_swallowed_and_once_it_closes_they_work_again()
    {
        using var worker = new OverlayWorker(2, 2, configure: settings => settings.EnableAnimations = false);
        var editor = worker.OpenWindow("Editor", 300, 200, 800, 600);
        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is not null, "the grid is open");

        Type(Left, Win);
        Type(Right, Ctrl, Win);
        Assert.Equal((new RECT(300, 200, 1100, 800), 1), (Info(editor).Bounds, CurrentDesktop));

        PressInOverlay(AvaloniaKey.Escape, PhysicalKey.Escape);
        WaitUntil(() => OpenOverlay is null, "Esc has closed the grid");
        Type(Left, Win);
        Assert.Equal(0, Info(editor).Bounds.left);
        Type(Right, Ctrl, Win);
        WaitUntil(() => CurrentDesktop == 2, "Ctrl+Win+Right has switched to desktop 2");
    }

    [Fact]
    public void Win_Alt_Shift_Space_opens_the_per_monitor_grid_with_every_desktop_on_every_monitor_and_the_stitched_grid_conceals_it()
    {
        using var worker = new OverlayWorker(2, 2, new RECT(1920, 0, 3200, 1024),
            settings => settings.OverlayOpenZoom = settings.OverlayOpenZoom with { Duration = TimeSpan.FromSeconds(2) });
        Type(Space, Win, Alt, Shift);

        // Each monitor's grid zooms open on its own.
        Assert.Equal(2, worker.Scene.Children.Count(it => it.Children is [{ Transform: { } zoom }] && zoom.Element(0, 0).IsAnimated));
        WaitUntil(() => worker.Scene.Children.Count == 8 + 2, "the per-monitor grid is open");

        Assert.IsType<PerMonitorGrid>(Grid);
        foreach (var monitor in Grid.VirtualScreen.Monitors)
        {
            var previews = Grid.Previews.Where(it => it.MirroredRegion == monitor.Bounds).ToList();
            Assert.Equal([1, 2, 3, 4], previews.Select(it => it.Desktop.Index));
            Assert.All(previews, it => Assert.True(monitor.Bounds.Contains(new ScreenPoint(it.Bounds.Center.Right, it.Bounds.Center.Down))));
        }

        // While one grid is open the other's chord is swallowed; the hub, which that chord reaches otherwise, conceals
        // the open grid before it opens the other.
        Type(Space, Win, Shift);
        Assert.IsType<PerMonitorGrid>(Grid);
        HeadlessUi.Run(worker.Resolve<OverlaysControllerHub>().ToggleStitched);
        WaitUntil(() => OpenOverlay?.Grid is StitchedGrid && worker.Scene.Children.Count == 4 + 2, "the stitched grid alone is open");
        PressInOverlay(AvaloniaKey.Escape, PhysicalKey.Escape);
        WaitUntil(() => OpenOverlay is null, "Esc has closed the stitched grid");
    }

    [Fact]
    public void A_click_on_a_preview_switches_to_its_desktop_and_closes_the_grid_and_a_press_moved_the_system_drag_distance_is_no_click()
    {
        using var worker = new OverlayWorker(2, 3, configure: settings => settings.EnableAnimations = false);
        Assert.Equal((4, 4), (User32.GetSystemMetrics(User32.SystemMetric.SM_CXDRAG), User32.GetSystemMetrics(User32.SystemMetric.SM_CYDRAG)));
        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is not null, "the grid is open");

        // Moved 4 pixels down it is a drag, dropped back where it began; moved 3 each way it is still a click.
        var (x, y) = PreviewCentre(5);
        Drag((x, y), (x, y + 4));
        Assert.Equal(1, CurrentDesktop);
        Assert.NotNull(OpenOverlay);
        Drag((x, y), (x + 3, y - 3));
        WaitUntil(() => OpenOverlay is null, "the click has closed the grid");
        Assert.Equal(5, CurrentDesktop);
    }

    [Fact]
    public void Arrows_move_the_focus_ring_typing_searches_Backspace_edits_Esc_clears_the_search_then_closes_and_Enter_switches()
    {
        using var worker = new OverlayWorker(2, 3, configure: settings => settings.EnableAnimations = false,
            names: ["Mail", "Code", "Chat", "Music", "Notes", "Games"]);
        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is not null, "the grid is open");

        // The first arrow shows the ring where it starts, on the primary monitor's top-left preview; the next move it.
        Press(AvaloniaKey.Right, PhysicalKey.ArrowRight);
        Assert.Equal(1, RingOn(worker));
        Press(AvaloniaKey.Right, PhysicalKey.ArrowRight);
        Press(AvaloniaKey.Down, PhysicalKey.ArrowDown);
        Assert.Equal(5, RingOn(worker));

        TypeInOverlay("mu");
        Assert.Equal(4, RingOn(worker));
        var shortQuery = SearchHudWidth(worker);
        var shortQuerySurface = worker.Scene.Children[^1].Content!.NativePointer;
        TypeInOverlay("x");
        Assert.Null(RingOn(worker));
        Assert.True(SearchHudWidth(worker) > shortQuery);
        // The surface of the query no longer shown is released, not kept for the worker's lifetime.
        Assert.Throws<ArgumentException>(() => new Vortice.DirectComposition.IDCompositionSurface(shortQuerySurface));
        Press(AvaloniaKey.Back, PhysicalKey.Backspace);
        Assert.Equal((4, shortQuery), (RingOn(worker), SearchHudWidth(worker)));
        Press(AvaloniaKey.Escape, PhysicalKey.Escape);
        Assert.Equal((null, 0), (RingOn(worker), SearchHudWidth(worker)));
        Press(AvaloniaKey.Escape, PhysicalKey.Escape);
        WaitUntil(() => OpenOverlay is null, "the second Esc has closed the grid");

        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is not null, "the grid is open again");
        TypeInOverlay("GA");
        Press(AvaloniaKey.Enter, PhysicalKey.Enter);
        WaitUntil(() => OpenOverlay is null, "Enter has closed the grid");
        Assert.Equal(6, CurrentDesktop);
    }

    private static void Press(AvaloniaKey key, PhysicalKey physical)
    {
        PressInOverlay(key, physical);
        Settle();
    }

    /// <summary>The desktop whose preview the focus ring is drawn round; null while it is hidden (scaled to nothing).</summary>
    private static int? RingOn(OverlayWorker worker)
    {
        var ring = worker.Scene.Children[^2].Transform!;
        return ring.Element(0, 0).Constant == 0 ? null
            : Grid.Previews.Single(it => it.Bounds.Left == ring.Element(2, 0).Constant && it.Bounds.Top == ring.Element(2, 1).Constant).Desktop.Index;
    }

    /// <summary>How wide the search HUD's text pill is drawn; 0 while it is hidden.</summary>
    private static int SearchHudWidth(OverlayWorker worker)
    {
        var hud = worker.Scene.Children[^1];
        return hud.Transform!.Element(0, 0).Constant == 0 ? 0 : hud.Content!.Width;
    }
}
