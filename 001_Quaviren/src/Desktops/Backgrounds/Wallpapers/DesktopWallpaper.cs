using System.Runtime.InteropServices;
using Quaviren.Appearance;
using Quaviren.Foundation;
using Microsoft.Win32;
using Vanara.PInvoke;
using static Vanara.PInvoke.Shell32;

namespace Quaviren.Desktops.Backgrounds.Wallpapers;

/// <summary>
/// How Windows records and shows the desktop background - the one place the wallpaper
/// registry value and the shell's desktop wallpaper COM interface appear.
/// </summary>
[Foundation.AntiCorruptionLayer]
internal static class DesktopWallpaper
{
    /// <summary>
    /// Where Windows keeps the desktop background mode - BackgroundType counts 0 picture,
    /// 1 solid colour, 2 slideshow, 3 Windows Spotlight.
    /// </summary>
    private const string WallpapersKey =
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers";
    private const string BackgroundTypeValue = "BackgroundType";

    private static readonly string SystemDefaultWallpaper =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                     @"Web\Wallpaper\Windows\img0.jpg");

    /// <summary>
    /// The machine-wide background as Windows holds it at this moment: the colour, the fit,
    /// the mode, and the picture unless the mode is solid colour.
    /// </summary>
    public static MachineWallpaper ReadMachineWallpaper() =>
        WithWallpaper(wallpaper =>
        {
            BackgroundMode mode = ReadMode();
            // In solid colour mode the picture is left null even when Windows still holds one, so
            // Combine shows the colour alone.
            string image = mode == BackgroundMode.SolidColour ? null : MachineImagePath(wallpaper);
            return new MachineWallpaper(BackgroundColour(wallpaper), Fit(wallpaper.GetPosition()), image, mode);
        });

    /// <summary>
    /// The background one desktop is shown: in picture mode its own picture wins; without
    /// one, the machine's default picture; the machine colour and fit apply either way.
    /// </summary>
    public static DesktopBackground Combine(string ownImagePath, MachineWallpaper machine)
    {
        // In slideshow or Spotlight mode a desktop's own picture is ignored and the machine
        // picture is used.
        string image = machine.Mode == BackgroundMode.Picture ? ownImagePath : null;
        image ??= machine.DefaultImagePath;
        WallpaperImage picture = image is null ? null : new WallpaperImage(image, machine.Fit);
        return new DesktopBackground(machine.Colour, picture);
    }

    /// <summary>
    /// Enters picture mode by assigning a picture to every monitor - the given one, else the
    /// machine's current picture, else Windows' own default picture - and records the mode.
    /// </summary>
    public static void EnterPictureMode(string picturePath)
    {
        WithWallpaper(wallpaper =>
        {
            // The order of preference is the given picture, then the current machine picture, then
            // the shipped default. The last one keeps picture mode from being entered with no
            // image.
            string image = picturePath ?? MachineImagePath(wallpaper) ?? SystemDefaultWallpaper;
            wallpaper.Enable(true);
            // A null monitor id sets the same picture on every monitor.
            wallpaper.SetWallpaper(null, image);
        });
        // Written after the interface has settled the mode.
        RecordMode(BackgroundMode.Picture);
    }

    /// <summary>
    /// Enters solid colour mode: sets the background colour, turns the picture off, and
    /// records the mode.
    /// </summary>
    public static void EnterSolidColourMode(Colour colour)
    {
        WithWallpaper(wallpaper =>
        {
            wallpaper.SetBackgroundColor(new COLORREF(colour.Red, colour.Green, colour.Blue));
            wallpaper.Enable(false);
        });
        // Written after the interface's own mode change.
        RecordMode(BackgroundMode.SolidColour);
    }

    /// <summary>
    /// Sets how the picture is fitted to the screen.
    /// </summary>
    public static void SetFit(WallpaperFit fit) =>
        WithWallpaper(wallpaper => wallpaper.SetPosition(PositionOf(fit)));

    /// <summary>
    /// The registry's reading of the mode, read without the COM interface; anything
    /// unknown or missing reads as picture.
    /// </summary>
    private static BackgroundMode ReadMode()
    {
        // A missing key or value reads as 0, which is picture mode.
        object value = Registry.GetValue(WallpapersKey, BackgroundTypeValue, 0);
        // Only a boxed int matches these patterns, which is how a DWORD value reads; any other
        // kind falls through to picture.
        return value is 1 ? BackgroundMode.SolidColour :
               value is 2 ? BackgroundMode.Slideshow :
               value is 3 ? BackgroundMode.Spotlight :
               BackgroundMode.Picture;
    }

    private static void RecordMode(BackgroundMode mode) =>
        Registry.SetValue(WallpapersKey, BackgroundTypeValue, RegistryNumberOf(mode), RegistryValueKind.DWord);

    private static int RegistryNumberOf(BackgroundMode mode)
    {
        // Windows counts 0 picture, 1 solid colour, 2 slideshow, 3 Windows Spotlight.
        return mode switch
        {
            BackgroundMode.SolidColour => 1,
            BackgroundMode.Slideshow => 2,
            BackgroundMode.Spotlight => 3,
            _ => 0,
        };
    }

    private static T WithWallpaper<T>(Func<IDesktopWallpaper, T> use)
    {
        IDesktopWallpaper wallpaper = (IDesktopWallpaper)new Shell32.DesktopWallpaper();
        // The COM object is released even when the callback throws, so no shell wallpaper object
        // outlives the call.
        try { return use(wallpaper); }
        finally { Marshal.FinalReleaseComObject(wallpaper); }
    }

    private static void WithWallpaper(Action<IDesktopWallpaper> use) =>
        WithWallpaper(wallpaper => { use(wallpaper); return (object)null; });

    private static Colour BackgroundColour(IDesktopWallpaper wallpaper)
    {
        COLORREF colour = wallpaper.GetBackgroundColor();
        return new Colour(colour.R, colour.G, colour.B, 255);
    }

    /// <summary>
    /// The machine-wide picture's path - the machine-wide slot, falling back to the first
    /// monitor's own picture, or null when neither has one.
    /// </summary>
    private static string MachineImagePath(IDesktopWallpaper wallpaper)
    {
        wallpaper.GetWallpaper(null, out string image);
        // An empty machine-wide slot usually means each monitor has its own picture; the first
        // monitor's picture stands in for the machine.
        if (image.Length > 0) return image;
        // With no monitors reported there is no path to ask for.
        if (wallpaper.GetMonitorDevicePathCount() == 0) return null;
        wallpaper.GetMonitorDevicePathAt(0, out string monitorId);
        wallpaper.GetWallpaper(monitorId, out string monitorImage);
        return monitorImage.Length > 0 ? monitorImage : null;
    }

    private static WallpaperFit Fit(DESKTOP_WALLPAPER_POSITION position) =>
        position switch
        {
            DESKTOP_WALLPAPER_POSITION.DWPOS_CENTER => WallpaperFit.Center,
            DESKTOP_WALLPAPER_POSITION.DWPOS_TILE => WallpaperFit.Tile,
            DESKTOP_WALLPAPER_POSITION.DWPOS_STRETCH => WallpaperFit.Stretch,
            DESKTOP_WALLPAPER_POSITION.DWPOS_FIT => WallpaperFit.Fit,
            DESKTOP_WALLPAPER_POSITION.DWPOS_FILL => WallpaperFit.Fill,
            DESKTOP_WALLPAPER_POSITION.DWPOS_SPAN => WallpaperFit.Span,
            _ => WallpaperFit.Fill,
        };

    private static DESKTOP_WALLPAPER_POSITION PositionOf(WallpaperFit fit) =>
        fit switch
        {
            WallpaperFit.Center => DESKTOP_WALLPAPER_POSITION.DWPOS_CENTER,
            WallpaperFit.Tile => DESKTOP_WALLPAPER_POSITION.DWPOS_TILE,
            WallpaperFit.Stretch => DESKTOP_WALLPAPER_POSITION.DWPOS_STRETCH,
            WallpaperFit.Fit => DESKTOP_WALLPAPER_POSITION.DWPOS_FIT,
            WallpaperFit.Span => DESKTOP_WALLPAPER_POSITION.DWPOS_SPAN,
            _ => DESKTOP_WALLPAPER_POSITION.DWPOS_FILL,
        };
}
