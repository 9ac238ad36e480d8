// Stand-in for the event arguments of Slions' VirtualDesktop library (namespace WindowsDesktop, not served):
// the members the tree reads.
namespace WindowsDesktop;

public sealed class VirtualDesktopChangedEventArgs : EventArgs
{
    internal VirtualDesktopChangedEventArgs(VirtualDesktop newDesktop) => NewDesktop = newDesktop;

    /// <summary>The desktop that became current.</summary>
    public VirtualDesktop NewDesktop { get; }
}

public sealed class VirtualDesktopDestroyEventArgs : EventArgs
{
    internal VirtualDesktopDestroyEventArgs(VirtualDesktop destroyed) => Destroyed = destroyed;

    /// <summary>The removed desktop (only its id is still known).</summary>
    public VirtualDesktop Destroyed { get; }
}

public sealed class VirtualDesktopMovedEventArgs : EventArgs
{
    internal VirtualDesktopMovedEventArgs(VirtualDesktop desktop) => Desktop = desktop;

    /// <summary>The desktop that took another place.</summary>
    public VirtualDesktop Desktop { get; }
}

public sealed class VirtualDesktopRenamedEventArgs : EventArgs
{
    internal VirtualDesktopRenamedEventArgs(VirtualDesktop desktop, string name) => (Desktop, Name) = (desktop, name);

    public VirtualDesktop Desktop { get; }

    /// <summary>The new name.</summary>
    public string Name { get; }
}

public sealed class VirtualDesktopWallpaperChangedEventArgs : EventArgs
{
    internal VirtualDesktopWallpaperChangedEventArgs(VirtualDesktop desktop, string path) => (Desktop, Path) = (desktop, path);

    public VirtualDesktop Desktop { get; }

    /// <summary>The new picture; empty when the desktop went back to the machine wallpaper.</summary>
    public string Path { get; }
}
