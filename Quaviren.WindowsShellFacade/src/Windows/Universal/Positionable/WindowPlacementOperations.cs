/*
 * Placement and z-order extensions for positionable windows that forward moves, bounds, topmost
 * pinning and front or back ordering to the window's handle.
 */
using System.Collections.Generic;
using System.Linq;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.WindowsShellFacade.Windows.Universal.Positionable;

public static class WindowPlacementOperations
{
    public static void MoveTo(this IPositionableWindow @this, ScreenPoint topLeft)
        => @this.Handle.MoveTo(topLeft);

    public static void PinTopmostAt(this IPositionableWindow @this, ScreenPoint topLeft)
        => @this.Handle.PinTopmostAt(topLeft);

    public static void SetBounds(this IPositionableWindow @this, ScreenRect bounds)
        => @this.Handle.SetBounds(bounds);

    public static void SendToBack(this IPositionableWindow @this) => @this.Handle.SendToBack();

    public static void BringToFront(this IPositionableWindow @this) => @this.Handle.BringToFront();

    public static void PinTopmost(this IPositionableWindow @this) => @this.Handle.PinTopmost();

    /// <summary>
    /// Collects the group's handles into a new list in the group's own order and hands the whole
    /// list to WindowHandle.BringToFrontInOrder, so the ordering is applied to the group as one
    /// call instead of window by window.
    /// </summary>
    public static void BringToFrontInOrder(this IReadOnlyList<IPositionableWindow> group)
    {
        var windows = new List<WindowHandle>();
        windows.AddRange(group.Select(it => it.Handle));

        WindowHandle.BringToFrontInOrder(windows);
    }
}
