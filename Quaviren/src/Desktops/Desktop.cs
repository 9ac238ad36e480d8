using Compze.Contracts;
using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Windows;
using Quaviren.Settings.Desktops;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Desktops;

public sealed class Desktop
{
	private readonly IVirtualDesktops _desktops;
	private readonly ForegroundRestorer _focusRestorer;
	private readonly DesktopBackgrounds _backgrounds;
	private readonly DesktopTaskbars _taskbars;
	private readonly DesktopGridConfiguration _configuration;
	private readonly WindowRegistry _registry;
	private readonly VirtualScreen _screen;

	internal Desktop(
		DesktopId id,
		IVirtualDesktops desktops,
		ForegroundRestorer focusRestorer,
		DesktopBackgrounds backgrounds,
		DesktopTaskbars taskbars,
		DesktopGridConfiguration configuration,
		WindowRegistry registry,
		VirtualScreen screen)
	{
		Id = id;
		_desktops = desktops;
		_focusRestorer = focusRestorer;
		_backgrounds = backgrounds;
		_taskbars = taskbars;
		_configuration = configuration;
		_registry = registry;
		_screen = screen;
	}

	public DesktopId Id { get; }

	/// <summary>
	/// -1 when the desktop is not in the cached order; Index is then 0.
	/// </summary>
	public int ZeroBasedIndex => _desktops.IndexOf(Id);

	public int Index => ZeroBasedIndex + 1;

	public bool IsCurrent => _desktops.CurrentDesktopId() == Id;

	public string Name => _configuration.NameAt(ZeroBasedIndex);

	public DesktopBackground Background => _backgrounds.For(Id);

	public IReadOnlyList<TaskbarCapture> Taskbars => _taskbars.For(Id);

	/// <summary>
	/// The desktop's visible, unminimized windows, topmost first. A window shown on every desktop
	/// belongs to none of them here.
	/// </summary>
	public IReadOnlyList<ManagedWindow> Windows() =>
		_registry.ManagedWindows()
			.Where(IsGridEligible)
			.Where(it => it.DesktopAffinity.IsBoundTo(Id))
			.ToList();

	public DesktopLabel Label => new(Index, Name);

	public IReadOnlyList<ManagedWindow> WindowsOn(Monitor monitor) =>
		Windows().Where(it => _screen.MonitorOf(it.Bounds) == monitor).ToList();

	/// <summary>
	/// The monitor's panel of this desktop: every owner group whose root owner sits on the monitor,
	/// owned windows included wherever they are, so a dialog travels with its owner.
	/// </summary>
	public IReadOnlyList<ManagedWindow> PanelOn(Monitor monitor)
	{
		var windows = Windows();
		var rootsOnMonitor = windows
			.Where(it => it.RootOwner.Equals(it) && _screen.MonitorOf(it.Bounds) == monitor)
			.ToHashSet();
		return windows.Where(it => rootsOnMonitor.Contains(it.RootOwner)).ToList();
	}

	/// <summary>
	/// The window's owner group on this desktop: its root owner and every window that root owns, in
	/// the desktop's order.
	/// </summary>
	public IReadOnlyList<ManagedWindow> OwnerGroupOf(ManagedWindow window)
	{
		var root = window.RootOwner;
		var group = Windows().Where(it => it.RootOwner.Equals(root)).ToList();
		// A window the desktop no longer lists still rides alone rather than not at all.
		return group.Count > 0 ? group : [window];
	}

	public IReadOnlyList<DesktopMonitor> Monitors => _screen.Monitors
		.Select(monitor => new DesktopMonitor(this, monitor))
		.ToList();

	internal void SwitchTo(DesktopSwitchBehavior behavior = DesktopSwitchBehavior.Default)
	{
		// Switches without recording or restoring focus, leaving the foreground to the system.
		if (behavior == DesktopSwitchBehavior.SkipWindowFocusManagement)
		{
			_desktops.Switch(Id);
			return;
		}

		// Remembers the departing desktop's focus before leaving, because after the switch the
		// current desktop is the new one.
		_focusRestorer.RememberCurrentFocus();

		// The holder of the foreground keeps it: no seize before, no restore after.
		if (behavior == DesktopSwitchBehavior.SkipWindowForegroundManagement)
		{
			_desktops.Switch(Id);
			return;
		}

		// Claims the foreground before switching, so the restore after the switch is allowed to
		// bring a window forward.
		_focusRestorer.SeizeForegroundForRestore();
		_desktops.Switch(Id);
		_focusRestorer.RestoreFocusOf(this);
	}

	internal void RememberDepartureForeground()
	{
		// Departure focus is recorded for the current desktop, so calling this on any other
		// desktop would store focus under the wrong id.
		Assert.True(IsCurrent);
		_focusRestorer.RememberCurrentFocus();
	}

	internal void RestoreArrivalForeground() => _focusRestorer.RestoreFocusOf(this);

	/// <summary>
	/// The first eligible window in the order application windows are listed, or null when the
	/// desktop shows none.
	/// </summary>
	internal ManagedWindow? TopmostWindow() => Windows().FirstOrDefault();

	/// <summary>
	/// Moves root owners only, once each, so owned windows travel with their owner; two dialogs of
	/// one owner give a single move.
	/// </summary>
	public void MoveHere(IEnumerable<ManagedWindow> windows)
	{
		_desktops.Move(windows.Select(it => it.RootOwner).Distinct().Select(it => it.Handle.Hwnd).ToList(), Id);
		// The registry's snapshot still holds the old desktops; the next read sweeps them again.
		_registry.Invalidate();
	}

	/// <summary>
	/// Raises the windows above the rest, the first of them topmost.
	/// </summary>
	public void BringToFront(IReadOnlyList<ManagedWindow> windows) => windows.BringToFrontInOrder();

	private static bool IsGridEligible(ManagedWindow window) =>
		window.IsVisible && !window.IsMinimized;
}
