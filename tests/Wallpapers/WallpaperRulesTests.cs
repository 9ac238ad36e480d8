using System.Runtime.InteropServices;
using Quaviren.Composition.Wallpapers;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Foundation.Appearance;
using Quaviren.Geometry;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using SkiaSharp;

namespace Quaviren.Tests.Wallpapers;

/// <summary>
/// The rules of a wallpaper's pixels: where each fit puts the picture on a monitor's surface, how the disk cache
/// names, finds and ages the rendered pixels, and how the machine's background is re-read. (Decoding a picture goes
/// through WinRT, which only Windows has, so these read only what is planned and what is cached.)
/// </summary>
public sealed class WallpaperRulesTests : IDisposable
{
    private static readonly ScreenRect RightMonitor = Rect(1920, 0, 1920, 1080);
    private static readonly ScreenRect TwoMonitors = Rect(0, 0, 3840, 1080);
    private static readonly Colour Teal = new(0, 0x80, 0x80, 255);
    private readonly string _folder = Directory.CreateTempSubdirectory("quaviren-wallpaper-rules-").FullName;

    [Fact]
    public void Each_fit_plans_where_the_picture_lands_on_a_half_scale_surface_of_the_right_hand_monitor()
    {
        var wide = WallpaperTests.Picture(_folder, "wide.png", SKColors.Orange, width: 400, height: 100);
        (int, int, int, int) Planned(WallpaperFit fit, string picture)
        {
            var plan = WallpaperPlan.For(new WallpaperImage(picture, fit), new PixelSize(960, 540), RightMonitor, TwoMonitors, Teal);
            Assert.Equal((960, 540, Teal), (plan.Width, plan.Height, plan.Background));
            return (plan.ContentWidth, plan.ContentHeight, plan.SliceX, plan.SliceY);
        }

        // Fit: the whole picture, as large as fits, letterboxed; Fill and Stretch: the whole surface.
        Assert.Equal((960, 240, 0, 0), Planned(WallpaperFit.Fit, wide));
        Assert.Equal((960, 540, 0, 0), Planned(WallpaperFit.Fill, wide));
        Assert.Equal((960, 540, 0, 0), Planned(WallpaperFit.Stretch, wide));
        // Center and Tile: the picture's own pixels, at the surface's scale.
        Assert.Equal((200, 50, 0, 0), Planned(WallpaperFit.Center, wide));
        Assert.Equal((200, 50, 0, 0), Planned(WallpaperFit.Tile, wide));
        // Span: one picture over both monitors; this one shows the slice of it that lies over it.
        Assert.Equal((1920, 540, 960, 0), Planned(WallpaperFit.Span, wide));
        // A picture that is gone is planned at the surface's size, for its placeholder.
        Assert.Equal((960, 540, 0, 0), Planned(WallpaperFit.Fit, Path.Combine(_folder, "gone.png")));
    }

    [Fact]
    public void A_cache_entry_is_named_by_the_pictures_content_and_every_input_of_its_pixels()
    {
        var picture = WallpaperTests.Picture(_folder, "picture.png", SKColors.Orange);
        var plan = WallpaperPlan.For(new WallpaperImage(picture, WallpaperFit.Fill), new PixelSize(64, 36), RightMonitor, TwoMonitors, Teal);
        var cache = new WallpaperPixelDiskCache(Path.Combine(_folder, "cache"));
        var cached = Cache(plan, WallpaperTests.ContentHash(picture), 0x112233);

        // The same picture under another name, written later, finds the same entry.
        var copy = Path.Combine(_folder, "copy.png");
        File.Copy(picture, copy);
        File.SetLastWriteTimeUtc(copy, DateTime.UtcNow.AddHours(1));
        Assert.Equal(File.ReadAllBytes(cached), cache.Render(plan with { Path = copy }).Bytes);

        // Any input that changes the pixels names another entry.
        var hash = WallpaperTests.ContentHash(picture);
        string[] names =
        [
            plan.CacheEntryFileName(hash, WallpaperPixelDiskCache.FormatVersion),
            plan.CacheEntryFileName(hash.Replace(hash[0], hash[0] == 'A' ? 'B' : 'A'), WallpaperPixelDiskCache.FormatVersion),
            plan.CacheEntryFileName(hash, WallpaperPixelDiskCache.FormatVersion + 1),
            (plan with { Fit = WallpaperFit.Stretch }).CacheEntryFileName(hash, WallpaperPixelDiskCache.FormatVersion),
            (plan with { Width = 65 }).CacheEntryFileName(hash, WallpaperPixelDiskCache.FormatVersion),
            (plan with { ContentHeight = 35 }).CacheEntryFileName(hash, WallpaperPixelDiskCache.FormatVersion),
            (plan with { SliceX = 1 }).CacheEntryFileName(hash, WallpaperPixelDiskCache.FormatVersion),
            (plan with { Background = new Colour(0, 0x80, 0x80, 254) }).CacheEntryFileName(hash, WallpaperPixelDiskCache.FormatVersion),
        ];
        Assert.Equal(names.Length, names.Distinct().Count());
    }

    [Fact]
    public void Entries_untouched_for_thirty_days_are_pruned_and_each_use_keeps_an_entry_young()
    {
        var picture = WallpaperTests.Picture(_folder, "picture.png", SKColors.Orange);
        var plan = WallpaperPlan.For(new WallpaperImage(picture, WallpaperFit.Fill), new PixelSize(64, 36), RightMonitor, TwoMonitors, Teal);
        var cache = new WallpaperPixelDiskCache(Path.Combine(_folder, "cache"));
        var used = Cache(plan, WallpaperTests.ContentHash(picture), 0x112233, age: TimeSpan.FromDays(40));
        var stale = Cache(plan with { Width = 32 }, WallpaperTests.ContentHash(picture), 0x445566, age: TimeSpan.FromDays(31));
        var recent = Cache(plan with { Width = 16 }, WallpaperTests.ContentHash(picture), 0x778899, age: TimeSpan.FromDays(29));

        cache.Render(plan);
        cache.PruneEntriesUntouchedForAMonth();

        Assert.True(File.Exists(used));
        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(recent));
    }

    /// <summary>Writes the entry a render of <paramref name="plan"/> would have left: one colour, last written <paramref name="age"/> ago.</summary>
    private string Cache(WallpaperPlan plan, string contentHash, int rgb, TimeSpan age = default)
    {
        var entry = Path.Combine(_folder, "cache", plan.CacheEntryFileName(contentHash, WallpaperPixelDiskCache.FormatVersion));
        Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
        File.WriteAllBytes(entry, WallpaperTests.Solid(rgb, plan.Width * plan.Height));
        File.SetLastWriteTimeUtc(entry, DateTime.UtcNow - age);
        return entry;
    }

    [Fact]
    public void A_machine_wallpaper_read_that_fails_does_not_stop_later_refreshes()
    {
        var reads = 0;
        var machine = new ScriptedMachineBackground(() => ++reads switch
        {
            1 => new MachineWallpaper(new MachineBackground(BackgroundMode.Picture, WallpaperFit.Fill, Teal), "dunes.png"),
            2 => throw new COMException("The wallpaper is being rewritten"),
            _ => new MachineWallpaper(new MachineBackground(BackgroundMode.SolidColour, WallpaperFit.Fill, Teal), "dunes.png"),
        });
        var backgrounds = new DesktopBackgrounds(null!, null!, machine);
        var changed = 0;
        backgrounds.MachineBackgroundChanged += () => Interlocked.Increment(ref changed);

        backgrounds.RefreshMachineWallpaper();
        Assert.True(SpinWait.SpinUntil(() => { backgrounds.RefreshMachineWallpaper(); return Volatile.Read(ref changed) > 0; }, TimeSpan.FromSeconds(30)),
            "a refresh after the failed read reads the solid colour");
        Assert.Equal(BackgroundMode.SolidColour, backgrounds.Machine.Background.Mode);
    }

    private sealed class ScriptedMachineBackground(Func<MachineWallpaper> read) : IMachineBackgroundSystem
    {
        public MachineWallpaper ReadMachineWallpaper() => read();
        public void EnterPictureMode(string picturePath) => throw new NotSupportedException();
        public void EnterSolidColourMode(Colour colour) => throw new NotSupportedException();
        public void SetFit(WallpaperFit fit) => throw new NotSupportedException();
        public void Dispose() { }
    }

    private static ScreenRect Rect(double left, double top, double width, double height) => new(new ScreenPoint(left, top), new ScreenSize(width, height));

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
