using Compze.Abstractions.Tessaging.Public;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.WindowsSubstrate.Abstractions.Events.VirtualDesktops;

// Primitive vocabulary for desktop facts — only what a consumer dispatches on.
// Defined here so any desktop sensor speaks the same language.
public partial interface IVirtualDesktopEvent : ITevent
{
    // Every event belongs to the desktop it happened on — uniform, so a consumer scoping by
    // desktop never has to name the variant.
    DesktopId Desktop { get; }

    public interface Created : IVirtualDesktopEvent;
    public interface Destroyed : IVirtualDesktopEvent;
    /// <summary>
    /// Reordered carries only the desktop and no position, so a consumer has to re-read the order.
    /// </summary>
    public interface Reordered : IVirtualDesktopEvent;
    public interface Renamed : IVirtualDesktopEvent, PropertyUpdated.Name;
    public interface WallpaperChanged : IVirtualDesktopEvent, PropertyUpdated.WallpaperPath;
    public interface BecameCurrent : IVirtualDesktopEvent, PropertyUpdated.IsCurrent;
}

// Grow by adding interfaces alongside implementations without touching consumers
// (e.g. WindowMoved). Today: create/destroy, reorder, rename, wallpaper change,
// becoming current.
public abstract class VirtualDesktopEvent(DesktopId desktop) : IVirtualDesktopEvent
{
    public DesktopId Desktop { get; } = desktop;

    /// <summary>
    /// BecameCurrent only ever reports true. Losing current status has no event of its own.
    /// </summary>
    public sealed class BecameCurrent(DesktopId desktop) : VirtualDesktopEvent(desktop), IVirtualDesktopEvent.BecameCurrent
    {
        public bool IsCurrent => true;
    }

    public sealed class Created(DesktopId desktop) : VirtualDesktopEvent(desktop), IVirtualDesktopEvent.Created;
    public sealed class Destroyed(DesktopId desktop) : VirtualDesktopEvent(desktop), IVirtualDesktopEvent.Destroyed;
    public sealed class Reordered(DesktopId desktop) : VirtualDesktopEvent(desktop), IVirtualDesktopEvent.Reordered;
    /// <summary>
    /// The event carries the new value, so a consumer does not need to query the desktop again.
    /// </summary>
    public sealed class Renamed(DesktopId desktop, string name) : VirtualDesktopEvent(desktop), IVirtualDesktopEvent.Renamed
    {
        public string Name { get; } = name;
    }
    public sealed class WallpaperChanged(DesktopId desktop, string wallpaperPath) : VirtualDesktopEvent(desktop), IVirtualDesktopEvent.WallpaperChanged
    {
        public string WallpaperPath { get; } = wallpaperPath;
    }
}
