/*
 * Maps a pair of window snap zones (where a window is now and where it should go) to a fixed list
 * of shell snap keystroke tokens, and wraps that list as a route. The whole mapping is one static
 * dictionary, filled once when the class is first used and only read after that. RouteBetween
 * builds a transition key from the two zones, looks it up and returns a direct route. A pair with
 * no entry raises an exception rather than producing a partial or empty route. This code only
 * chooses the keystrokes; nothing here sends them.
 */
using System;
using System.Collections.Generic;

namespace Quaviren.WindowManagement.Snapping;
/// <summary>
/// Holds no instance state, so every call sees the same routes and nothing needs to be constructed
/// or reset between calls. Supporting a new zone means adding rows for it both as a starting zone
/// and as a target of each starting zone that should reach it. RouteBetween has no fallback and
/// never chains shorter routes together, so a pair without its own row cannot be reached.
/// </summary>
internal static class SnapZoneRouter
{
    /// <summary>
    /// Each key is a (current, target) pair written as a tuple. Each of the eleven starting zones
    /// listed, Unsnapped through BottomEdge, is paired with the same fourteen targets, giving 154
    /// rows. No row starts from LeftEdgeThird, CenterColumnThird or RightEdgeThird. Every non-empty
    /// list opens with WinPress, and a modifier is held over the arrows between its press and
    /// release; for example, Unsnapped to TopEdge is WinPress, AltPress, Up, WinRelease,
    /// AltRelease. Most same-zone pairs map to an empty list, but LeftEdge and RightEdge to
    /// themselves do not. Rows are set through the indexer, so a repeated key silently replaces the
    /// earlier row instead of throwing.
    /// </summary>
    private static readonly Dictionary<SnapZoneTransition, IReadOnlyList<ShellSnapKeystroke>> DirectRoutes = new()
    {
        [(SnapZone.Unsnapped, SnapZone.Unsnapped)] = [],
        [(SnapZone.Unsnapped, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Unsnapped, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.ShiftRelease,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Unsnapped, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Unsnapped, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Unsnapped, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Unsnapped, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Unsnapped, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Unsnapped, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Unsnapped, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.Unsnapped, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],


        [(SnapZone.Unsnapped, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.Unsnapped, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left, ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.Unsnapped, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.Maximized, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Maximized, SnapZone.Maximized)] = [],

        [(SnapZone.Maximized, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.ShiftRelease,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Maximized, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Maximized, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Maximized, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Maximized, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Maximized, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Maximized, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.Maximized, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.Maximized, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.Maximized, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.Maximized, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left, ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.Maximized, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.VerticallyMaximized)] = [],
        [(SnapZone.VerticallyMaximized, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.VerticallyMaximized, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.VerticallyMaximized, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.VerticallyMaximized, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left, ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.VerticallyMaximized, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.LeftEdge, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.LeftEdge, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.LeftEdge, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.ShiftRelease,
            ShellSnapKeystroke.WinRelease,
        ],

        [(SnapZone.LeftEdge, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.LeftEdge, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.LeftEdge, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.LeftEdge, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.LeftEdge, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.LeftEdge, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.LeftEdge, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.LeftEdge, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.LeftEdge, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.LeftEdge, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.LeftEdge, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.RightEdge, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.RightEdge, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.RightEdge, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.ShiftRelease,
            ShellSnapKeystroke.WinRelease,
        ],

        [(SnapZone.RightEdge, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.RightEdge, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.RightEdge, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.RightEdge, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.RightEdge, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.RightEdge, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.RightEdge, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.RightEdge, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.RightEdge, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.RightEdge, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.RightEdge, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.TopLeft, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.TopLeft, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.TopLeft, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.ShiftRelease,
            ShellSnapKeystroke.WinRelease,
        ],

        [(SnapZone.TopLeft, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopLeft, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopLeft, SnapZone.TopLeft)] = [],

        [(SnapZone.TopLeft, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopLeft, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopLeft, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopLeft, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.TopLeft, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.TopLeft, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.TopLeft, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.TopLeft, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.TopRight, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.TopRight, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.TopRight, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.ShiftRelease,
            ShellSnapKeystroke.WinRelease,
        ],

        [(SnapZone.TopRight, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopRight, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopRight, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopRight, SnapZone.TopRight)] = [],

        [(SnapZone.TopRight, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.TopRight, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopRight, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.TopRight, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.TopRight, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.TopRight, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.TopRight, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomRight, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.BottomRight, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
        ],

        [(SnapZone.BottomRight, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.ShiftRelease,
            ShellSnapKeystroke.WinRelease,
        ],

        [(SnapZone.BottomRight, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomRight, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomRight, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.BottomRight, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomRight, SnapZone.BottomRight)] = [ ],
        [(SnapZone.BottomRight, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomRight, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomRight, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomRight, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.BottomRight, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomRight, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomLeft, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.BottomLeft, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.BottomLeft, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.ShiftRelease,
            ShellSnapKeystroke.WinRelease,
        ],

        [(SnapZone.BottomLeft, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomLeft, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomLeft, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomLeft, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.BottomLeft, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.BottomLeft, SnapZone.BottomLeft)] = [],
        [(SnapZone.BottomLeft, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomLeft, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomLeft, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.BottomLeft, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomLeft, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.TopEdge, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.TopEdge, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.TopEdge, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.ShiftRelease,
        ],

        [(SnapZone.TopEdge, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.TopEdge, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopEdge, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopEdge, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopEdge, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopEdge, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.TopEdge, SnapZone.TopEdge)] = [],

        [(SnapZone.TopEdge, SnapZone.BottomEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Down,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.TopEdge, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.TopEdge, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.TopEdge, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomEdge, SnapZone.Unsnapped)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.BottomEdge, SnapZone.Maximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.BottomEdge, SnapZone.VerticallyMaximized)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.ShiftPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.ShiftRelease,
        ],

        [(SnapZone.BottomEdge, SnapZone.LeftEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
        ],
        [(SnapZone.BottomEdge, SnapZone.RightEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomEdge, SnapZone.TopLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomEdge, SnapZone.TopRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomEdge, SnapZone.BottomLeft)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomEdge, SnapZone.BottomRight)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease
        ],
        [(SnapZone.BottomEdge, SnapZone.TopEdge)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Up,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomEdge, SnapZone.BottomEdge)] = [],
        [(SnapZone.BottomEdge, SnapZone.LeftEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],

        [(SnapZone.BottomEdge, SnapZone.CenterColumnThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.Left,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
        [(SnapZone.BottomEdge, SnapZone.RightEdgeThird)] = [
            ShellSnapKeystroke.WinPress,
            ShellSnapKeystroke.AltPress,
            ShellSnapKeystroke.Right,
            ShellSnapKeystroke.WinRelease,
            ShellSnapKeystroke.AltRelease
        ],
    };
    /// <summary>
    /// Returns the keystrokes that move a window from current to target. For example,
    /// RouteBetween(LeftEdge, Maximized) yields WinPress, Up, Up, WinRelease, and
    /// RouteBetween(Unsnapped, TopLeft) yields WinPress, Left, Up, WinRelease. There is no path
    /// search: the result is exactly one table row, so changing the behavior for one pair means
    /// editing that row alone. The method only reads the shared static table and changes no state.
    /// </summary>
    public static SnapZoneRoute RouteBetween(SnapZone current, SnapZone target)
    {
        // A match requires the transition built here from the two arguments to compare equal,
        // under the dictionary's default comparer, to the one built from the tuple in the table.
        // Same-zone pairs such as (TopLeft, TopLeft) do have rows, holding an empty list, so they
        // take this branch rather than the throw below.
        if (DirectRoutes.TryGetValue(new(current, target), out var keystrokes))
        {
            // The keystroke order in the route is the order written in the table row. For example,
            // Maximized to VerticallyMaximized gives WinPress, Down, ShiftPress, Up, ShiftRelease,
            // WinRelease, where Shift is pressed and released inside the held Win key. An empty
            // list is wrapped the same way as any other and is not treated as a missing route.
            return SnapZoneRoute.Direct(keystrokes);
        }
        // Reached for any pair without a row, including every pair that starts from LeftEdgeThird,
        // CenterColumnThird or RightEdgeThird. For example, RouteBetween(CenterColumnThird,
        // Maximized) throws with the message "Route missing: From: CenterColumnThird, to:
        // Maximized". Callers must either catch this or only ask for routes whose starting zone
        // has rows in the table.
        throw new InvalidOperationException($"Route missing: From: {current}, to: {target}");
    }
}
