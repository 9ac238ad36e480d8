using System.Collections.Generic;
using System;
using Quaviren.Core.Windows.Registry;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using System.Linq;

namespace Quaviren.Desktops.Windows;

// The taskbars each desktop shows, captured while that desktop is current.
// The capture is keyed by the desktop it came from — one snapshot of an arbitrary
// "current" taskbar would be billed to whichever desktop *looked* current whenever the
// capture ran off that desktop, overwriting a real capture of it permanently.
internal sealed class DesktopTaskbars
{
	private readonly IVirtualDesktops _desktops;
	private readonly WindowRegistry _registry;
	private readonly Dictionary<DesktopId, IReadOnlyList<TaskbarCapture>> _capturesByDesktop = new();
	private IReadOnlyList<TaskbarCapture> _mostRecent = Array.Empty<TaskbarCapture>();
	private readonly Lock _lock = new();

	public DesktopTaskbars(IVirtualDesktops desktops, WindowRegistry registry)
	{
		_desktops = desktops;
		_registry = registry;
		// Capturing at construction leaves the most recent capture non-empty once any taskbar is
		// visible.
		CaptureCurrent();
	}

	// Captures the visible taskbars as the current desktop's.
	public void CaptureCurrent()
	{
		// Query the desktop first: the work below runs for tens of milliseconds, and
		// the desktop must not be read at the end of those.
		var current = _desktops.CurrentDesktopId();
		var captures = _registry.VisibleTaskbars()
			.Select(static it => TaskbarCapture.Of(it))
			.ToList();
		using (_lock.EnterScope())
		{
			// Indexing replaces any earlier capture for the same desktop, so each desktop keeps only
			// its latest snapshot.
			_capturesByDesktop[current] = captures;
			// Updated on every capture, so desktops never captured fall back to whatever was captured
			// last.
			_mostRecent = captures;
		}
	}

	// A desktop without its own capture inherits the most recent one.
	public IReadOnlyList<TaskbarCapture> For(DesktopId desktop)
	{
		using (_lock.EnterScope())
		{
			return _capturesByDesktop.GetValueOrDefault(desktop, _mostRecent);
		}
	}
}
