/*
 * Size-state logic for resizable windows. The window's minimized and maximized flags are read into
 * a three-way SizeState, Grow and Shrink step one level along Minimized, Restored and Maximized,
 * and the remaining operations forward to the window's handle. RestoredRectUnder places the
 * restore-size rectangle relative to the cursor, and the two fill checks compare current or
 * restore bounds with a work area, allowing a fixed tolerance.
 */
using System;
using Quaviren.WindowsShellFacade.Windows.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.WindowsShellFacade.Windows.Universal.Resizable;

public static class ResizableWindowOperations
{
    /// <summary>
    /// Slack passed to ScreenRect.Covers in both fill checks, in the same units as ScreenRect
    /// coordinates.
    /// </summary>
    const double FillTolerance = 4;

    extension(IResizableWindow @this)
    {
        public WindowSizeState SizeState
        {
            get
            {
                // Minimized is tested first, so a window reporting both flags counts as Minimized.
                if (@this.IsMinimized) return WindowSizeState.Minimized;
                if (@this.IsMaximized) return WindowSizeState.Maximized;

                return WindowSizeState.Restored;
            }
        }
    }

    public static void Maximize(this IResizableWindow @this) => @this.Handle.Maximize();

    public static void Minimize(this IResizableWindow @this) => @this.Handle.Minimize();

    public static void RestoreToNormal(this IResizableWindow @this) => @this.Handle.RestoreToNormal();

    public static void Grow(this IResizableWindow @this)
    {
        var state = @this.SizeState;
        switch (state)
        {
            // Grow moves up one step: Minimized to Restored, Restored to Maximized, while a
            // maximized window is left unchanged.
            case WindowSizeState.Minimized:
                @this.RestoreToNormal();
                break;
            case WindowSizeState.Restored:
                @this.Maximize();
                break;
            case WindowSizeState.Maximized:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(WindowSizeState), state, "not a WindowSizeState value");
        }
    }

    public static void Shrink(this IResizableWindow @this)
    {
        var state = @this.SizeState;
        switch (state)
        {
            // Mirror of Grow: one step down, with Minimized as the floor.
            case WindowSizeState.Maximized:
                @this.RestoreToNormal();
                break;
            case WindowSizeState.Restored:
                @this.Minimize();
                break;
            case WindowSizeState.Minimized:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(WindowSizeState), state, "not a WindowSizeState value");
        }
    }

    public static void MoveMaximizedTo(this IResizableWindow @this, Monitor destination)
        => @this.Handle.MoveMaximizedTo(destination);

    extension(IResizableWindow @this)
    {
        public ScreenRect RestoreBounds => @this.Handle.RestoreBounds;
    }

    public static void SetNormalBounds(this IResizableWindow @this, ScreenRect bounds)
        => @this.Handle.SetNormalBounds(bounds);

    /// <summary>
    /// Example: current bounds with left 0 and width 2000 and a cursor at 500 give fx 0.25; with a
    /// restore width of 800 the new left is 500 - 200 = 300, so the cursor keeps its quarter-way
    /// position over the smaller rectangle.
    /// </summary>
    public static ScreenRect RestoredRectUnder(this IResizableWindow @this, ScreenPoint cursor)
    {
        var current = @this.Bounds;
        var restore = @this.RestoreBounds;

        // where the cursor sits across the maximized window (0..1 each way)
        double fx = (cursor.Right - current.Left) / current.Width;
        double fy = (cursor.Down - current.Top) / current.Height;

        // keep that same relative spot, at the restore rect's size
        return new ScreenRect(
            new ScreenPoint(cursor.Right - fx * restore.Width, cursor.Down - fy * restore.Height),
            restore.Size);
    }

    public static bool Fills(this IResizableWindow @this, ScreenRect workArea) =>
        @this.Bounds.Covers(workArea, FillTolerance);

    public static bool RestoreBoundsFill(this IResizableWindow @this, ScreenRect workArea) =>
        @this.RestoreBounds.Covers(workArea, FillTolerance);
}
