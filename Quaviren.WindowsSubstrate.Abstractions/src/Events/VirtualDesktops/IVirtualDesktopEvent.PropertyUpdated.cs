/*
 * Property-change events for a virtual desktop. Each nested interface extends PropertyUpdated and
 * carries the new value of one property: whether the desktop is current, its name, or its
 * wallpaper path.
 */
using Compze.Abstractions.Tessaging.Public;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.WindowsSubstrate.Abstractions.Events.VirtualDesktops;

public partial interface IVirtualDesktopEvent : ITevent
{
    public interface PropertyUpdated : IVirtualDesktopEvent
    {
        public interface IsCurrent : PropertyUpdated
        {
            bool IsCurrent { get; }
        }

        public interface Name : PropertyUpdated
        {
            string Name { get; }
        }

        public interface WallpaperPath : PropertyUpdated
        {
            string WallpaperPath { get; }
        }
    }
}
