using Quaviren.Events;
using Quaviren.Foundation.COM;
using Quaviren.WindowsSubstrate.Abstractions.Events.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.ApplicationViews;
using Quaviren.WindowsSubstrate.VirtualDesktops;
using Quaviren.WindowsSubstrate.WindowSystem;
using Vanara.PInvoke;
using Vanara.Windows.Host;

namespace Quaviren.Tests.WindowsSubstrate;

public class VirtualDesktopTests
{
    private static readonly VirtualDesktopCapabilities Windows11 = new(22631);
    private static readonly VirtualDesktopCapabilities Windows10 = new(19045);

    private static DesktopHost Desktop => DesktopHost.Current;

    /// <summary>The virtual desktops, on an apartment thread of their own, and what they publish.</summary>
    private sealed class WatchedDesktops : IDisposable
    {
        private readonly StaApartmentThread _apartment = new();

        public WatchedDesktops(VirtualDesktopCapabilities capabilities)
        {
            var bus = new EventBus();
            Heard = new Heard<IVirtualDesktopEvent>(bus);
            Desktops = new SlionsVirtualDesktops(_apartment, capabilities, bus);
        }

        public Heard<IVirtualDesktopEvent> Heard { get; }

        public SlionsVirtualDesktops Desktops { get; }

        public void Dispose()
        {
            Desktops.Dispose();
            Heard.Dispose();
            _apartment.Dispose();
        }
    }

    [Fact]
    public void Desktops_are_read_created_renamed_given_a_wallpaper_switched_and_removed_and_each_change_is_published()
    {
        using var watched = new WatchedDesktops(Windows11);
        var (desktops, heard) = (watched.Desktops, watched.Heard);
        var before = desktops.OrderedDesktopIds();
        var current = desktops.CurrentDesktopId();
        Assert.Equal(Desktop.VirtualDesktops.Select(it => new DesktopId(it.Id)), before);
        Assert.Equal(new DesktopId(Desktop.CurrentVirtualDesktop), current);

        desktops.Create();
        var created = heard.Next<IVirtualDesktopEvent.Created>().Desktop;
        try
        {
            Assert.Equal([.. before, created], desktops.OrderedDesktopIds());
            Assert.Equal(before.Count, desktops.IndexOf(created));

            desktops.Rename(created, "Work");
            Assert.Equal("Work", heard.Next<IVirtualDesktopEvent.Renamed>(it => it.Desktop == created).Name);

            desktops.SetWallpaper(created, "/pictures/work.jpg");
            Assert.Equal("/pictures/work.jpg", heard.Next<IVirtualDesktopEvent.WallpaperChanged>(it => it.Desktop == created).WallpaperPath);
            Assert.Equal(new ObservedDesktop(created, "Work", "/pictures/work.jpg"), desktops.ObserveDesktops().Single(it => it.Id == created));

            desktops.Switch(created);
            heard.Next<IVirtualDesktopEvent.BecameCurrent>(it => it.Desktop == created);
            Assert.Equal(created, desktops.CurrentDesktopId());

            desktops.Remove(created);
            // Removing the current desktop first takes the user to the one on its left.
            heard.Next<IVirtualDesktopEvent.BecameCurrent>(it => it.Desktop == before[^1]);
            heard.Next<IVirtualDesktopEvent.Destroyed>(it => it.Desktop == created);
            Assert.Equal(before, desktops.OrderedDesktopIds());
        }
        finally
        {
            if (Desktop.VirtualDesktops.Any(it => it.Id == created.Value)) Desktop.RemoveVirtualDesktop(created.Value, before[0].Value);
            Desktop.SwitchVirtualDesktop(current.Value);
        }
    }

    [Fact]
    public void A_window_moved_to_another_desktop_is_on_that_desktop_and_cloaked_on_the_current_one()
    {
        using var watched = new WatchedDesktops(Windows11);
        var (desktops, heard) = (watched.Desktops, watched.Heard);
        var window = Desktop.OpenWindow("Moved between desktops", new RECT(100, 100, 500, 400));
        desktops.Create();
        var other = heard.Next<IVirtualDesktopEvent.Created>().Desktop;
        try
        {
            desktops.Move(window, other);

            Assert.Equal(other.Value, new ShellComApplicationViews().GetWindowDesktopId(window));
            Assert.Equal(other, desktops.DesktopOf(window));
            Assert.True(new Win32WindowSystem().IsCloaked(window));
        }
        finally
        {
            Desktop.CloseWindow(window);
            desktops.Remove(other);
        }
    }

    [Fact]
    public void Where_Windows_cannot_name_desktops_or_give_them_wallpapers_the_desktops_keep_theirs()
    {
        using var watched = new WatchedDesktops(Windows10);
        var (desktops, heard) = (watched.Desktops, watched.Heard);
        var desktop = desktops.CurrentDesktopId();
        var observed = desktops.ObserveDesktops().Single(it => it.Id == desktop);

        desktops.Rename(desktop, "Renamed on Windows 10");
        desktops.SetWallpaper(desktop, "/pictures/windows10.jpg");
        desktops.SetWallpaperOnAllDesktops("/pictures/windows10.jpg");

        Assert.Equal(observed, desktops.ObserveDesktops().Single(it => it.Id == desktop));
        Assert.Empty(heard.Rest());
    }
}
