using Quaviren.Events;
using Quaviren.Foundation.Appearance;
using Quaviren.Foundation.COM;
using Quaviren.WindowsSubstrate.Abstractions.Events.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Quaviren.WindowsSubstrate.MachineBackgrounds;
using Quaviren.WindowsSubstrate.OwnedWindows;
using Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;
using Quaviren.WindowsSubstrate.WindowSystem;
using Vanara.PInvoke;
using static Vanara.PInvoke.Shell32;

namespace Quaviren.Tests.WindowsSubstrate;

public class MachineBackgroundTests
{
    /// <summary>The shell's own wallpaper settings, as the user changes them in Settings.</summary>
    private static readonly IDesktopWallpaper Shell = new DesktopWallpaper();

    [Fact]
    public void A_fit_set_here_and_a_colour_the_user_sets_are_each_published_as_a_machine_background_change()
    {
        var bus = new EventBus();
        using var heard = new Heard<IMachineBackgroundEvent>(bus);
        using var background = new ShellComMachineBackgroundSystem(bus);
        var fit = Shell.GetPosition();
        var colour = Shell.GetBackgroundColor();
        try
        {
            background.SetFit(WallpaperFit.Tile);
            heard.Next<IMachineBackgroundEvent.Changed>();
            Assert.Equal(DESKTOP_WALLPAPER_POSITION.DWPOS_TILE, Shell.GetPosition());

            Shell.SetBackgroundColor(new COLORREF(12, 34, 56));
            heard.Next<IMachineBackgroundEvent.Changed>();
        }
        finally
        {
            Shell.SetPosition(fit);
            Shell.SetBackgroundColor(colour);
        }
    }

    [Fact]
    public void Entering_a_mode_sets_the_shell_first_and_then_records_the_mode_in_the_registry_only_Windows_has()
    {
        // Over the in-memory desktop only: on Windows the registry is the user's own.
        if (OperatingSystem.IsWindows()) return;
        var bus = new EventBus();
        using var heard = new Heard<IMachineBackgroundEvent>(bus);
        using var background = new ShellComMachineBackgroundSystem(bus);
        var colour = Shell.GetBackgroundColor();
        try
        {
            var recording = Record.Exception(() => background.EnterSolidColourMode(new Colour(200, 100, 50)));

            Assert.Equal(new COLORREF(200, 100, 50), Shell.GetBackgroundColor());
            heard.Next<IMachineBackgroundEvent.Changed>();
            Assert.IsType<PlatformNotSupportedException>(recording);
            // Reading starts with the mode, from the same registry value.
            Assert.Throws<PlatformNotSupportedException>(() => background.ReadMachineWallpaper());
        }
        finally
        {
            Shell.SetBackgroundColor(colour);
            Shell.Enable(true);
        }
    }

    [Fact]
    public void The_takeover_mounts_the_content_window_right_behind_the_desktop_icons_and_gives_it_back_when_released()
    {
        using var thread = new StaApartmentThread();
        var fabric = new Win32OwnedWindowFabric();
        var windows = new Win32WindowSystem();
        var content = thread.Run(() => fabric.CreateWindow("STATIC", new WindowStyles(User32.WindowStyles.WS_POPUP, 0), HWND.NULL, 0, 0, 640, 480));
        try
        {
            var attempt = thread.Run(() => new WindowsWallpaperHijacker().TryMount(content));

            var mount = Assert.IsType<WallpaperMountAttempt.Mounted>(attempt).Mount;
            var desktop = windows.FindWindow("Progman");
            var icons = windows.FindWindowEx(desktop, HWND.NULL, "SHELLDLL_DefView");
            Assert.Equal(desktop, windows.GetAncestor(content, User32.GetAncestorFlag.GA_PARENT));
            Assert.Equal(content, User32.GetWindow(icons, User32.GetWindowCmd.GW_HWNDNEXT));
            Assert.True(windows.GetWindowRect(desktop, out var covered));
            Assert.True(windows.GetWindowRect(content, out var shown));
            Assert.Equal(covered, shown);
            Assert.True(windows.IsWindowVisible(content));

            thread.Run(mount.Dispose);
            Assert.Equal(windows.GetDesktopWindow(), windows.GetAncestor(content, User32.GetAncestorFlag.GA_PARENT));
            Assert.False(windows.GetWindowStyle(content).HasFlag(User32.WindowStyles.WS_CHILD));
        }
        finally
        {
            thread.Run(() => fabric.DestroyWindow(content));
        }
    }
}
