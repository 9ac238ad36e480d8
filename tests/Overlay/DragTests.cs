using Vanara.PInvoke;
using Vortice.InMemory;
using static Quaviren.Tests.Overlay.OverlayWorker;

namespace Quaviren.Tests.Overlay;

/// <summary>Dragging in an open overview grid: a desktop, a monitor's panel or a window group onto another desktop.</summary>
public sealed class DragTests
{
    [Fact]
    public void Dragging_a_desktop_onto_another_moves_its_windows_there_in_place_Ctrl_swaps_the_two_and_a_drop_back_moves_nothing()
    {
        using var worker = new OverlayWorker(2, 3, configure: settings => settings.EnableAnimations = false);
        var editor = worker.OpenWindow(1, "Editor", 100, 100, 600, 400);
        var browser = worker.OpenWindow(1, "Browser", 900, 300, 700, 500);
        var mail = worker.OpenWindow(3, "Mail", 300, 200, 800, 600);
        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is not null, "the grid is open");
        var layersAtOpen = Layers(worker.Scene);

        Drag(PreviewCentre(1), PreviewCentre(3), Ctrl);
        WaitUntil(() => DesktopOf(mail) == 1, "the Ctrl drop has swapped desktop 1's and desktop 3's windows");
        Assert.Equal([3, 3], new[] { DesktopOf(editor), DesktopOf(browser) });

        Drag(PreviewCentre(1), PreviewCentre(2));
        WaitUntil(() => DesktopOf(mail) == 2, "desktop 1's window is on desktop 2");
        Assert.Equal([3, 3], new[] { DesktopOf(editor), DesktopOf(browser) });
        Assert.Equal([new RECT(100, 100, 700, 500), new RECT(900, 300, 1600, 800), new RECT(300, 200, 1100, 800)],
            new[] { editor, browser, mail }.Select(it => Info(it).Bounds));

        // Dropped on its own preview: the dragged windows slide back to rest, and none moves.
        var (x, y) = PreviewCentre(2);
        Drag((x, y), (x + 60, y + 90));
        Settle(TimeSpan.FromMilliseconds(300));
        Assert.Equal(2, DesktopOf(mail));
        Assert.NotNull(OpenOverlay);
        // Window layers and mirrors draw nothing of their own; none is left displaced.
        Assert.All(worker.Scene.SelfAndDescendants().Where(it => it.Content is null), it => Assert.Equal((0f, 0f), (it.OffsetX.Constant, it.OffsetY.Constant)));
        // Back at rest, each preview's window layers lie between its wallpaper and its taskbar again.
        Assert.Equal(layersAtOpen, Layers(worker.Scene));
    }

    /// <summary>Each preview's layers, bottom to top, whichever preview a drag has raised.</summary>
    private static nint[][] Layers(ComposedVisual scene) =>
        [.. scene.Children.Where(it => it.Children.Count > 0).OrderBy(it => it.NativePointer).Select(preview => preview.Children.Select(layer => layer.NativePointer).ToArray())];

    [Fact]
    public void Shift_dragging_one_monitors_panel_onto_another_desktops_other_monitor_moves_only_its_windows_into_that_monitors_work_area()
    {
        using var worker = new OverlayWorker(2, 2, new RECT(1920, 0, 3200, 1024), settings => settings.EnableAnimations = false);
        var left = worker.OpenWindow(2, "Left", 200, 150, 800, 600);
        var right = worker.OpenWindow(2, "Right", 2100, 100, 600, 400);
        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is not null, "the grid is open");

        Drag(InPreview(2, 2400, 500), InPreview(4, 600, 500), Shift);
        WaitUntil(() => DesktopOf(right) == 4, "the right monitor's panel is on desktop 4");
        Assert.Equal(2, DesktopOf(left));
        // From the 1280×976 work area at (1920, 0) to the 1920×1032 one at (0, 0): 180 of 680 free pixels across and
        // 100 of 576 down become the same fractions of 1320 and 632 (349.4 and 109.7, in whole pixels).
        Assert.Equal(new RECT(349, 109, 949, 509), Info(right).Bounds);
    }

    [Fact]
    public void Alt_dragging_a_window_with_an_owned_dialog_onto_another_desktop_moves_both_and_leaves_the_rest()
    {
        using var worker = new OverlayWorker(2, 2, configure: settings => settings.EnableAnimations = false);
        var editor = worker.OpenWindow(2, "Editor", 300, 200, 800, 600);
        var dialog = worker.OpenDialog(editor, 500, 350, 400, 300);
        var notes = worker.OpenWindow(2, "Notes", 1200, 300, 500, 400);
        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is not null, "the grid is open");

        Drag(InPreview(2, 400, 300), PreviewCentre(1), Alt);
        WaitUntil(() => DesktopOf(editor) == 1, "the editor is on desktop 1");
        Assert.Equal(1, DesktopOf(dialog));
        Assert.Equal(2, DesktopOf(notes));
        Assert.Equal(new RECT(300, 200, 1100, 800), Info(editor).Bounds);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_drop_settles_with_its_animation_when_animations_are_on_and_lands_at_once_when_they_are_off(bool animations)
    {
        using var worker = new OverlayWorker(2, 2, configure: settings =>
        {
            settings.EnableAnimations = animations;
            settings.WindowDropSettle = settings.WindowDropSettle with { Duration = TimeSpan.FromSeconds(1) };
        });
        var editor = worker.OpenWindow(1, "Editor", 300, 200, 800, 600);
        Type(Space, Win, Shift);
        WaitUntil(() => OpenOverlay is not null && worker.Scene.Children.Count == 4 + 2, "the grid is open");

        Drag(PreviewCentre(1), PreviewCentre(2));
        var settling = worker.Scene.SelfAndDescendants().Where(it => it.OffsetX.IsAnimated).ToList();
        Settle(TimeSpan.FromMilliseconds(300));
        Assert.Equal(animations ? 1 : 2, DesktopOf(editor));
        if (animations) Assert.Equal(1.0, Assert.Single(settling).OffsetX.Animation!.EndOffset!.Value, 2);
        else Assert.Empty(settling);
        WaitUntil(() => DesktopOf(editor) == 2, "the drop has landed");
    }
}
