using Quaviren.Dev;
using Quaviren.Overlay;
using Quaviren.Overlay.Stitched;
using Quaviren.Tests.Supervisor;
using Quaviren.Tests.Switching;
using Quaviren.Tests.Wallpapers;
using SkiaSharp;

namespace Quaviren.Tests.Dev;

/// <summary>The developer harness (<c>--harness</c>): the worker composed around the chosen grid instead of the shell.</summary>
public sealed class DevHarnessTests
{
    [Fact]
    public void The_harness_opens_the_grid_replaying_its_zoom_and_a_capture_trigger_writes_the_screen_to_capture_png()
    {
        var trigger = Path.Combine(AppContext.BaseDirectory, "capture.trigger");
        var capture = Path.Combine(AppContext.BaseDirectory, "capture.png");
        File.Delete(capture);
        using var harness = new WorkerOverStandIns(desktops: 2,
            registrar: () => new WorkerOverStandIns.HarnessRegistrar(DevHarnessOptions.Parse(["--harness", "--zoom-open"])));

        Assert.IsType<DevHarness>(harness.Resolve<IApplicationRoot>());
        var grid = harness.Resolve<StitchedOverlayController>();
        SwitchingWorker.WaitUntil(() => grid.IsVisible && HeadlessUi.OpenWindows.OfType<OverlayWindow>().Any(it => it.IsVisible), "the harness shows the stitched grid");
        // The open zoom plays again every two seconds.
        SwitchingWorker.WaitUntil(() => File.ReadAllText(HarnessLog.FilePath).Contains("zoom burst: opening"), "the open zoom is replayed");

        File.WriteAllText(trigger, "");
        SwitchingWorker.WaitUntil(() => File.Exists(capture) && !File.Exists(trigger), "the capture is written");
        using var png = SKBitmap.Decode(capture);
        var screen = harness.Resolve<Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.VirtualScreen>().Bounds;
        Assert.Equal(((int)screen.Width, (int)screen.Height), (png.Width, png.Height));
        // The stand-in's screen: its taskbar along the bottom in dark grey.
        Assert.Equal(new SKColor(0x20, 0x20, 0x20), png.GetPixel(png.Width / 2, png.Height - 2));
        File.Delete(capture);
    }
}
