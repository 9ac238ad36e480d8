using Quaviren.Desktops;
using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;
using System.Collections.Generic;
using Monitor = Quaviren.Geometry.VirtualScreenSpace.Monitor;

namespace Quaviren.Overlay.Interaction
{
    /// <summary>
    /// One kind of thing a drag can carry out of a desktop. It decides which windows ride along,
    /// whether the rest stay behind, and whether the drop may swap.
    /// </summary>
    public abstract class DragUnit
    {
        /// <summary>The windows riding along when this is dragged out of <paramref name="desktop"/>.</summary>
        public abstract IReadOnlyList<ManagedWindow> RidingFrom(Desktop desktop, Monitor grabMonitor, VirtualScreen screen);

        /// <summary>Whether only part of the desktop moves, the rest of it staying put.</summary>
        public abstract bool RidesSubset { get; }

        /// <summary>Whether this may land on top of something instead of only going into a gap.</summary>
        public abstract bool AllowsSwap { get; }

        /// <summary>How a drag of this is phrased.</summary>
        public abstract string Label { get; }
    }
}
