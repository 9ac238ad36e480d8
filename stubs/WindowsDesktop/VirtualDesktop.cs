// Stand-in for Slions' VirtualDesktop library (WindowsDesktop.VirtualDesktop, not served): one virtual
// desktop of the in-memory Windows desktop (Vanara.Windows.Host.DesktopHost) and the library's static
// operations and events over them. The events are raised on the thread that made the change.
using Vanara.PInvoke;
using Vanara.Windows.Host;

namespace WindowsDesktop;

/// <summary>A virtual desktop, known by its id; its name and wallpaper are read from the desktop each time.</summary>
public sealed class VirtualDesktop
{
    private static DesktopHost Host => DesktopHost.Current;

    static VirtualDesktop() => Host.VirtualDesktopsChanged += Raise;

    private VirtualDesktop(Guid id) => Id = id;

    public Guid Id { get; }

    public string Name
    {
        get => Read().Name;
        set => Host.RenameVirtualDesktop(Id, value);
    }

    /// <summary>The desktop's own picture; empty when it shows the machine wallpaper.</summary>
    public string WallpaperPath
    {
        get => Read().WallpaperPath;
        set => Host.SetVirtualDesktopWallpaper(Id, value);
    }

    /// <summary>The desktop the user is on.</summary>
    public static VirtualDesktop Current => new(Host.CurrentVirtualDesktop);

    /// <summary>Raised after the current desktop changed.</summary>
    public static event EventHandler<VirtualDesktopChangedEventArgs>? CurrentChanged;

    /// <summary>Raised after a desktop was added.</summary>
    public static event EventHandler<VirtualDesktop>? Created;

    /// <summary>Raised after a desktop was removed.</summary>
    public static event EventHandler<VirtualDesktopDestroyEventArgs>? Destroyed;

    /// <summary>Raised after a desktop took another place in the order.</summary>
    public static event EventHandler<VirtualDesktopMovedEventArgs>? Moved;

    public static event EventHandler<VirtualDesktopWallpaperChangedEventArgs>? WallpaperChanged;

    public static event EventHandler<VirtualDesktopRenamedEventArgs>? Renamed;

    /// <summary>Every desktop, in order.</summary>
    public static VirtualDesktop[] GetDesktops() => [.. Host.VirtualDesktops.Select(it => new VirtualDesktop(it.Id))];

    /// <summary>The desktop with this id, or null when there is none.</summary>
    public static VirtualDesktop? FromId(Guid id) => Host.VirtualDesktops.Any(it => it.Id == id) ? new VirtualDesktop(id) : null;

    /// <summary>Adds a desktop at the end of the order.</summary>
    public static VirtualDesktop Create() => new(Host.CreateVirtualDesktop());

    /// <summary>Moves a window (of any process) to a desktop.</summary>
    public static void MoveToDesktop(IntPtr hWnd, VirtualDesktop virtualDesktop) =>
        Host.MoveWindowToVirtualDesktop(new HWND(hWnd), virtualDesktop.Id);

    /// <summary>Gives every desktop the same picture.</summary>
    public static void UpdateWallpaperForAllDesktops(string path)
    {
        foreach (var desktop in Host.VirtualDesktops) Host.SetVirtualDesktopWallpaper(desktop.Id, path);
    }

    public void Switch() => Host.SwitchVirtualDesktop(Id);

    /// <summary>Removes this desktop; its windows go to the desktop on its left, or on its right when it is the first.</summary>
    public void Remove()
    {
        var order = Host.VirtualDesktops.Select(it => it.Id).ToList();
        var place = order.IndexOf(Id);
        if (place < 0) throw new InvalidOperationException($"Virtual desktop {Id} does not exist.");
        if (order.Count == 1) throw new InvalidOperationException("The last virtual desktop cannot be removed.");
        Host.RemoveVirtualDesktop(Id, order[place > 0 ? place - 1 : 1]);
    }

    private HostVirtualDesktop Read() =>
        Host.VirtualDesktops.FirstOrDefault(it => it.Id == Id) ?? throw new InvalidOperationException($"Virtual desktop {Id} does not exist.");

    private static void Raise(VirtualDesktopChange change)
    {
        var desktop = new VirtualDesktop(change.DesktopId);
        switch (change.Kind)
        {
            case VirtualDesktopChangeKind.Created:
                Created?.Invoke(null, desktop);
                break;
            case VirtualDesktopChangeKind.Removed:
                Destroyed?.Invoke(null, new VirtualDesktopDestroyEventArgs(desktop));
                break;
            case VirtualDesktopChangeKind.Renamed:
                Renamed?.Invoke(null, new VirtualDesktopRenamedEventArgs(desktop, desktop.Name));
                break;
            case VirtualDesktopChangeKind.Moved:
                Moved?.Invoke(null, new VirtualDesktopMovedEventArgs(desktop));
                break;
            case VirtualDesktopChangeKind.WallpaperChanged:
                WallpaperChanged?.Invoke(null, new VirtualDesktopWallpaperChangedEventArgs(desktop, desktop.WallpaperPath));
                break;
            case VirtualDesktopChangeKind.Switched:
                CurrentChanged?.Invoke(null, new VirtualDesktopChangedEventArgs(desktop));
                break;
        }
    }
}
