using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.Desktops.Windows;

/// <summary>
/// Remembers which window was focused on each desktop, so arriving there restores focus to it.
/// </summary>
internal sealed class ForegroundRestorer
{
	private readonly IVirtualDesktops _desktops;
	private readonly ForegroundSeizer _foregroundSeizer;
	private readonly WindowRegistry _registry;
	private readonly Dictionary<DesktopId, ManagedWindow> _lastFocusedByDesktop = [];
	private readonly Lock _lock = new();

	public ForegroundRestorer(IVirtualDesktops desktops, ForegroundSeizer foregroundSeizer, WindowRegistry registry)
	{
		_desktops = desktops;
		_foregroundSeizer = foregroundSeizer;
		_registry = registry;
	}

	internal void RememberCurrentFocus()
	{
		var current = _desktops.CurrentDesktopId();
		var focused = _registry.ForegroundManagedWindow();
		using (_lock.EnterScope())
		{
			// Records focus only when the foreground window is on the current desktop; otherwise
			// the stale entry is dropped so arrival falls back to the topmost window.
			if (focused is not null && focused.DesktopAffinity.IsBoundTo(current))
			{
				_lastFocusedByDesktop[current] = focused;
			}
			else
			{
				_lastFocusedByDesktop.Remove(current);
			}
		}
	}

	/// <summary>
	/// Takes the foreground with the foothold, so the restore after a switch is allowed to bring a
	/// window forward.
	/// </summary>
	internal void SeizeForegroundForRestore() => _foregroundSeizer.Seize();

	internal void RestoreFocusOf(Desktop desktop)
	{
		// A remembered window that has since moved to another desktop is ignored in favour of
		// the topmost window here.
		var restoree = RememberedWindowStillOn(desktop.Id) ?? desktop.TopmostWindow();
		restoree?.StartBringToForeground();
	}

	/// <summary>
	/// The remembered window as the registry sees it now, so a move since it was remembered counts.
	/// </summary>
	private ManagedWindow? RememberedWindowStillOn(DesktopId desktop)
	{
		ManagedWindow? remembered;
		using (_lock.EnterScope())
		{
			_lastFocusedByDesktop.TryGetValue(desktop, out remembered);
		}
		return remembered is not null
		       && _registry.Of(remembered.Handle) is ManagedWindow now
		       && now.IsVisible
		       && now.DesktopAffinity.IsBoundTo(desktop)
			? now
			: null;
	}
}
