using System.Security.Cryptography;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Composition.Wallpapers;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Settings.Desktops;
using Quaviren.Tests.Switching;
using Quaviren.WallpaperRendering;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Quaviren.WindowsSubstrate.VirtualScreenSpace;
using SkiaSharp;
using Vanara.PInvoke;
using Vortice.InMemory;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Tests.Wallpapers;

/// <summary>Per-desktop wallpapers: the worker paints the current desktop's own picture behind the desktop icons.</summary>
public sealed class WallpaperTests
{
    [Fact]
    public void Each_desktop_shows_its_own_picture_behind_the_icons_as_the_user_switches_and_a_gone_picture_its_placeholder()
    {
        using var userData = new UserDataFolder();
        var pictures = Directory.CreateTempSubdirectory("quaviren-pictures-").FullName;
        var one = Picture(pictures, "one.png", new SKColor(0xB2, 0x22, 0x22));
        var two = Picture(pictures, "two.png", new SKColor(0x46, 0x82, 0xB4));
        var gone = Path.Combine(pictures, "three.png");
        // The pixels of the two pictures as an earlier run left them in the disk cache: their decode goes through WinRT's
        // BitmapDecoder (Quaviren.WindowsImaging), which only Windows has, so no run on this host can make them itself.
        var cache = Path.Combine(userData.Path, "Quaviren", "wallpaper-pixel-cache");
        Directory.CreateDirectory(cache);
        var screen = OsVirtualScreenReading.Take();
        var monitor = screen.PrimaryMonitor.Bounds;
        foreach (var (picture, colour) in new[] { (one, 0xB22222), (two, 0x4682B4) })
        {
            var plan = WallpaperScene.PlansFor(Quaviren.Tests.Worker.WorkerStartTests.StandInMachineBackground.Read().CombinedWith(picture), screen).Single();
            File.WriteAllBytes(Path.Combine(cache, plan.CacheEntryFileName(ContentHash(picture), WallpaperPixelDiskCache.FormatVersion)), Solid(colour, plan.Width * plan.Height));
        }
        var cachedBefore = Entries(cache);
        using (var worker = new WorkerOverStandIns(desktops: 3, userData, (_, desktops) => desktops.ReplaceAll(
                   [new ConfiguredDesktop("One", one), new ConfiguredDesktop("Two", two), new ConfiguredDesktop("Three", gone)])))
        {
            SwitchingWorker.WaitUntil(() => ShownColour(monitor) == 0xB22222, "desktop 1's own picture is behind the icons");
            foreach (var (desktop, shows) in new[] { (2, 0x4682B4), (3, -1), (1, 0xB22222) })
            {
                WorkerOverStandIns.Host.SwitchVirtualDesktop(WorkerOverStandIns.DesktopId(desktop));
                SwitchingWorker.WaitUntil(() => ShownColour(monitor) == shows, $"desktop {desktop}'s wallpaper is behind the icons");
            }

            // The gone picture's placeholder names it; the two pictures were taken from the disk cache and nothing was
            // added to it (a placeholder is never cached).
            Assert.Equal(MissingWallpaperPlaceholder.Render(gone, (int)monitor.Width, (int)monitor.Height), PlaceholderShownFor(3, worker, monitor));
            Assert.Equal(cachedBefore, Entries(cache));
        }
        Directory.Delete(pictures, recursive: true);
    }

    [Fact]
    public void A_live_wallpaper_another_app_paints_behind_the_icons_is_left_to_it_and_the_desktops_mirror_shows_it()
    {
        using var worker = new WorkerOverStandIns(desktops: 1);
        var screen = WorkerOverStandIns.OnUi(() => worker.Resolve<VirtualScreen>());
        var monitor = screen.PrimaryMonitor.Bounds;
        SwitchingWorker.WaitUntil(() => ShownColour(monitor) is not null, "Quaviren paints the wallpaper");

        // A live-wallpaper app puts its window under Progman, behind the icons.
        var progman = User32.FindWindow("Progman", null);
        var live = WorkerOverStandIns.Host.OpenWindow("Live wallpaper", new RECT(0, 0, (int)monitor.Width, (int)monitor.Height));
        try
        {
            User32.SetParent(live, progman);
            SwitchingWorker.WaitUntil(() => ShownColour(monitor) is null, "Quaviren's wallpaper steps aside");

            // A mirror of the desktop, placed as a preview places it, shows what the live wallpaper paints there.
            WorkerOverStandIns.OnUi(() =>
            {
                var mirror = worker.Resolve<DesktopMonitorMirrorCache>().For(new DesktopMonitor(worker.Resolve<DesktopGrid>().Desktops[0], screen.PrimaryMonitor));
                mirror.Place(screen.Bounds);
                mirror.ShowLiveWallpaper(worker.Resolve<WallpaperLayer>().Read().ForeignWallpaperOnDisplay);
                using var shown = new ShownOnTestWindow(worker.Resolve<CompositionDevice>(), mirror.WallpaperVisual);
                Assert.Contains(shown.Composed!.SelfAndDescendants(), it => MirrorVisuals.Of(it.NativePointer) is var (source, shows) && source.Hwnd == progman && shows == monitor);
                return 0;
            });

            WorkerOverStandIns.Host.CloseWindow(live);
            SwitchingWorker.WaitUntil(() => ShownColour(monitor) is not null, "Quaviren paints the wallpaper again");
        }
        finally
        {
            WorkerOverStandIns.Host.CloseWindow(live);
        }
    }

    /// <summary>A picture of one colour, as a PNG file.</summary>
    internal static string Picture(string folder, string name, SKColor colour, int width = 64, int height = 36)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(colour);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    internal static string ContentHash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>Opaque premultiplied BGRA pixels of one 0xRRGGBB colour.</summary>
    internal static byte[] Solid(int rgb, int pixels)
    {
        var bytes = new byte[pixels * 4];
        for (var at = 0; at < bytes.Length; at += 4)
            (bytes[at], bytes[at + 1], bytes[at + 2], bytes[at + 3]) = ((byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16), 255);
        return bytes;
    }

    private static string[] Entries(string cache) => [.. Directory.GetFiles(cache).Order()];

    /// <summary>
    /// The picture composed on the rendered wallpaper's host (the window mounted under Progman, beneath the icons) for
    /// the monitor: its colour as 0xRRGGBB when the whole picture is that one colour, -1 when it is many (a placeholder
    /// or a real photo), null while nothing is shown.
    /// </summary>
    private static int? ShownColour(ScreenRect monitor) => WallpaperSurface(monitor) is not { } surface ? null
        : surface.PixelAt(0, 0) is var (blue, green, red, _) && Enumerable.Range(0, surface.Width * surface.Height).All(it =>
            surface.Pixels.Span[it * 4] == blue && surface.Pixels.Span[it * 4 + 1] == green && surface.Pixels.Span[it * 4 + 2] == red)
            ? red << 16 | green << 8 | blue
            : -1;

    private static byte[] PlaceholderShownFor(int desktop, WorkerOverStandIns worker, ScreenRect monitor)
    {
        WorkerOverStandIns.Host.SwitchVirtualDesktop(WorkerOverStandIns.DesktopId(desktop));
        SwitchingWorker.WaitUntil(() => ShownColour(monitor) == -1, $"desktop {desktop}'s placeholder is behind the icons");
        return WallpaperSurface(monitor)!.Pixels.ToArray();
    }

    internal static ComposedSurface? WallpaperSurface(ScreenRect monitor)
    {
        var windows = IWindowSystem.Current;
        var mounted = windows.EnumerateChildWindows(windows.FindWindow("Progman")).Select(it => (nint)it.DangerousGetHandle()).ToHashSet();
        return ComposedScreen.Targets.Where(it => mounted.Contains(it.Hwnd) && it.Root is not null)
            .SelectMany(it => it.Root!.SelfAndDescendants())
            .Select(it => it.Content)
            .FirstOrDefault(it => it is { IsDrawn: true } && it.Width == (int)monitor.Width && it.Height == (int)monitor.Height);
    }
}
