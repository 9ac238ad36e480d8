using System.Runtime.InteropServices;
using Quaviren.Events;
using Quaviren.Foundation.Appearance;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.Events.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Messaging;
using Microsoft.Win32;
using Vanara.PInvoke;
using static Vanara.PInvoke.Shell32;

namespace Quaviren.WindowsSubstrate.MachineBackgrounds;

/// <summary>
/// How Windows records and shows the desktop background - the one place the wallpaper
/// registry value and the shell's desktop wallpaper COM interface appear. Every change to the
/// background, made here or by the user, is published as <see cref="MachineBackgroundEvent.Changed"/>
/// when the shell broadcasts it.
/// </summary>
[AntiCorruptionLayer]
public sealed class ShellComMachineBackgroundSystem : IMachineBackgroundSystem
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

    private readonly EventBus _eventBus;
    private readonly BroadcastReceiverWindow _broadcasts;

    public ShellComMachineBackgroundSystem(EventBus eventBus)
    {
        _eventBus = eventBus;
        _broadcasts = new BroadcastReceiverWindow(OnBroadcast);
    }

    public void Dispose() => _broadcasts.Dispose();

    /// <summary>
    /// The shell announces a new picture, fit or picture visibility with WM_SETTINGCHANGE for
    /// SPI_SETDESKWALLPAPER, and a new background colour with WM_SYSCOLORCHANGE.
    /// </summary>
    private void OnBroadcast(uint message, nint wParam, nint lParam)
    {
        var pictureChanged = message == (uint)User32.WindowMessage.WM_SETTINGCHANGE && wParam == (nint)User32.SPI.SPI_SETDESKWALLPAPER;
        if (pictureChanged || message == (uint)User32.WindowMessage.WM_SYSCOLORCHANGE)
            _eventBus.Publish(new MachineBackgroundEvent.Changed());
    }

    /// <summary>
    /// The machine-wide background as Windows holds it at this moment: the colour, the fit,
    /// the mode, and the picture unless the mode is solid colour.
    /// </summary>
    public MachineWallpaper ReadMachineWallpaper() =>
        WithWallpaper(wallpaper =>
        {
            BackgroundMode mode = ReadMode();
            // In solid colour mode the picture is left null even when Windows still holds one, so
            // the colour shows alone.
            string? image = mode == BackgroundMode.SolidColour ? null : MachineImagePath(wallpaper);
            return new MachineWallpaper(new MachineBackground(mode, Fit(wallpaper.GetPosition()), BackgroundColour(wallpaper)), image!);
        });

    /// <summary>
    /// Enters picture mode by assigning a picture to every monitor - the given one, else the
    /// machine's current picture, else Windows' own default picture - and records the mode.
    /// </summary>
    public void EnterPictureMode(string? picturePath)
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
    public void EnterSolidColourMode(Colour colour)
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
    public void SetFit(WallpaperFit fit) =>
        WithWallpaper(wallpaper => wallpaper.SetPosition(PositionOf(fit)));

    /// <summary>
    /// The registry's reading of the mode, read without the COM interface; anything
    /// unknown or missing reads as picture.
    /// </summary>
    private static BackgroundMode ReadMode()
    {
        // A missing key or value reads as 0, which is picture mode.
        object? value = Registry.GetValue(WallpapersKey, BackgroundTypeValue, 0);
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
        finally { if (Marshal.IsComObject(wallpaper)) Marshal.FinalReleaseComObject(wallpaper); }
    }

    private static void WithWallpaper(Action<IDesktopWallpaper> use) =>
        WithWallpaper(wallpaper => { use(wallpaper); return (object?)null; });

    private static Colour BackgroundColour(IDesktopWallpaper wallpaper)
    {
        COLORREF colour = wallpaper.GetBackgroundColor();
        return new Colour(colour.R, colour.G, colour.B, 255);
    }

    /// <summary>
    /// The machine-wide picture's path - the machine-wide slot, falling back to the first
    /// monitor's own picture, or null when neither has one.
    /// </summary>
    private static string? MachineImagePath(IDesktopWallpaper wallpaper)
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
