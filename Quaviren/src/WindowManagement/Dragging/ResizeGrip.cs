using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowManagement.Dragging;

// Applied as a window resizes during a pointer drag.
internal readonly record struct ResizeGrip(HorizontalEdge Horizontal, VerticalEdge Vertical) {
	private const double MinimumSize = 80;

	// The window corner nearest grab, scoping resize to the matching axes.
	public static ResizeGrip Nearest(ScreenRect window, ScreenPoint grab) {
		var horizontal = NearestHorizontalEdge(window, grab);
		var vertical = NearestVerticalEdge(window, grab);
		// Only when both axes are pinned (the grab lies in the central ninth) does the grip fall
		// back to a corner, so every grab resizes something.
		if (horizontal is not HorizontalEdge.Pinned || vertical is not VerticalEdge.Pinned)
			return new(horizontal, vertical);
		return NearestCorner(window, grab);
	}
	// Resizes start by cursorDelta, enforcing the minimum size at the grabbed corner.
	public ScreenRect Resize(ScreenRect start, ScreenOffset cursorDelta) {
		var left = start.Left;
		var right = start.Right;
		var top = start.Top;
		var bottom = start.Bottom;
		// A pinned axis leaves both its edges unchanged.
		if (Horizontal is HorizontalEdge.Left)
			left = Math.Min(left + cursorDelta.Right, right - MinimumSize);
		if (Horizontal is HorizontalEdge.Right)
			right = Math.Max(right + cursorDelta.Right, left + MinimumSize);
		if (Vertical is VerticalEdge.Top)
			top = Math.Min(top + cursorDelta.Down, bottom - MinimumSize);
		if (Vertical is VerticalEdge.Bottom)
			bottom = Math.Max(bottom + cursorDelta.Down, top + MinimumSize);
		return ScreenRect.FromEdges(left, top, right, bottom);
	}

	// The outer thirds pick an edge; the middle third pins the axis.
	private static HorizontalEdge NearestHorizontalEdge(ScreenRect window, ScreenPoint grab) {
		if (grab.Right < window.Left + window.Width / 3)
			return HorizontalEdge.Left;
		// Strict comparisons put a grab exactly on a third line in the middle, pinning the axis.
		if (grab.Right > window.Right - window.Width / 3)
			return HorizontalEdge.Right;
		return HorizontalEdge.Pinned;
	}
	// The outer thirds pick an edge; the middle third pins the axis.
	private static VerticalEdge NearestVerticalEdge(ScreenRect window, ScreenPoint grab) {
		if (grab.Down < window.Top + window.Height / 3)
			return VerticalEdge.Top;
		if (grab.Down > window.Bottom - window.Height / 3)
			return VerticalEdge.Bottom;
		return VerticalEdge.Pinned;
	}
	// The corner when the grab sits in the window's center: split at the midpoint.
	private static ResizeGrip NearestCorner(ScreenRect window, ScreenPoint grab) => new(
		grab.Right < window.Left + window.Width / 2 ? HorizontalEdge.Left : HorizontalEdge.Right,
		grab.Down < window.Top + window.Height / 2 ? VerticalEdge.Top : VerticalEdge.Bottom
	);
}

/// <summary>The side of a window a resize grip moves across, or none when that axis is pinned.</summary>
internal enum HorizontalEdge { Left, Right, Pinned }

/// <summary>The side of a window a resize grip moves down, or none when that axis is pinned.</summary>
internal enum VerticalEdge { Top, Bottom, Pinned }
