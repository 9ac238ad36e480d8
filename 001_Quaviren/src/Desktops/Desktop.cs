using Compze.Contracts;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid.Configuration;
using Quaviren.Desktops.Windows;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;

namespace Quaviren.Desktops;

public sealed class Desktop
{
	private readonly SlionsVirtualDesktops _desktops;
	private readonly FocusRestorer _focusRestorer;
	private readonly DesktopBackgrounds _backgrounds;
	private readonly DesktopTaskbars _taskbars;
	private readonly DesktopGridConfiguration _configuration;

	internal Desktop(
		DesktopId id,
		SlionsVirtualDesktops desktops,
		FocusRestorer focusRestorer,
		DesktopBackgrounds backgrounds,
		DesktopTaskbars taskbars,
		DesktopGridConfiguration configuration)
	{
		Id = id;
		_desktops = desktops;
		_focusRestorer = focusRestorer;
		_backgrounds = backgrounds;
		_taskbars = taskbars;
		_configuration = configuration;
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

	public ThirdPartyLiveWallpaper LiveWallpaper => WallpaperLayer.Current().ForeignWallpaperOnDisplay;

	public IReadOnlyList<ManagedWindow> Windows() =>
		Quaviren.Windowing.Window.ApplicationWindows()
			.Where(IsGridEligible)
			.Where(it => DesktopOfWindowOrItsOwner(it) == Id)
			.ToList();

	public DesktopLabel Label => new(Index, Name);

	public IReadOnlyList<ManagedWindow> WindowsOn(Monitor monitor, VirtualScreen screen) =>
		Windows().Where(it => screen.MonitorOf(it.Bounds) == monitor).ToList();

	public IReadOnlyList<DesktopMonitor> Monitors => VirtualScreen.Current().Monitors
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

		// Claims the foreground before switching, so the restore after the switch is allowed to
		// bring a window forward.
		_focusRestorer.TakeOverRestoreOf();
		_desktops.Switch(Id);
		_focusRestorer.RestoreFocusOf(this);
	}

	internal void RememberDepartureFocus()
	{
		// Departure focus is recorded for the current desktop, so calling this on any other
		// desktop would store focus under the wrong id.
		Invariants.True([IsCurrent]);
		_focusRestorer.RememberCurrentFocus();
	}

	internal void RestoreArrivalFocus() => _focusRestorer.RestoreFocusOf(this);

	/// <summary>
	/// The first eligible window in the order application windows are listed, or null when the
	/// desktop shows none.
	/// </summary>
	private ManagedWindow TopmostWindow() => Windows().FirstOrDefault();

	public void MoveHere(ManagedWindow window) => _desktops.Move(window, Id);

	/// <summary>
	/// Moves root owners only, once each, so owned windows travel with their owner; two dialogs of
	/// one owner give a single move.
	/// </summary>
	public void MoveHere(IEnumerable<ManagedWindow> windows) =>
		_desktops.Move(windows.Select(it => it.RootOwner).Distinct(), Id);

	private static bool IsGridEligible(Quaviren.Windowing.Window window) =>
		window.IsVisible && !window.IsMinimized;

	/// A window without a desktop of its own belongs to the desktop of its root owner.
	private DesktopId DesktopOfWindowOrItsOwner(ManagedWindow window)
	{
		var owned = _desktops.DesktopOf(window);
		if (owned.IsAssigned)
		{
			return owned;
		}

		var root = window.RootOwner;
		// A window that is its own root owner has no one to inherit from, so it has no desktop.
		return root.Equals(window) ? DesktopId.None : _desktops.DesktopOf(root);
	}

	/// Remembers which window was focused on each desktop, so arriving there restores focus to it.
	internal sealed class FocusRestorer
	{
		private readonly SlionsVirtualDesktops _desktops;
		private readonly ForegroundActivator _foregroundActivator;
		private readonly Dictionary<DesktopId, ManagedWindow> _lastFocusedByDesktop = [];

		internal FocusRestorer(SlionsVirtualDesktops desktops, ForegroundActivator foregroundActivator)
		{
			_desktops = desktops;
			_foregroundActivator = foregroundActivator;
		}

		internal void RememberCurrentFocus()
		{
			var current = _desktops.CurrentDesktopId();
			var focused = ManagedWindow.Foreground();
			// Records focus only when the foreground window is on the current desktop; otherwise
			// the stale entry is dropped so arrival falls back to the topmost window.
			if (focused is not null && _desktops.DesktopOf(focused) == current)
			{
				_lastFocusedByDesktop[current] = focused;
			}
			else
			{
				_lastFocusedByDesktop.Remove(current);
			}
		}

		internal void TakeOverRestoreOf() => _foregroundActivator.Seize();

		internal void RestoreFocusOf(Desktop desktop)
		{
			// A remembered window that has since moved to another desktop is ignored in favour of
			// the topmost window here.
			var restoree = RememberedWindowStillOn(desktop.Id) ?? desktop.TopmostWindow();
			restoree?.BringToForeground();
		}

		private ManagedWindow RememberedWindowStillOn(DesktopId desktop) =>
			_lastFocusedByDesktop.TryGetValue(desktop, out var window) && _desktops.DesktopOf(window) == desktop
				? window
				: null;
	}
}
