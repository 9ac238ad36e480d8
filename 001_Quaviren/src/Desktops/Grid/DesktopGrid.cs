using Compze.Contracts;
using Compze.Internals.Logging;
using Quaviren.Appearance;
using Quaviren.Desktops.Windows;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Grid.Configuration;
using Quaviren.Geometry;
using Quaviren.Windowing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Quaviren.Desktops.Switching;
using Quaviren.Desktops.Backgrounds.Wallpapers;


namespace Quaviren.Desktops.Grid;

// The desktop grid: three coordinated domains underneath it.
//
//   • position   — the native desktops (SlionsVirtualDesktops), which are also the
//                  authority over which desktop is current and which desktop a window is on;
//   • data       — the configuration (DesktopGridConfiguration): what each desktop IS,
//                  positioned purely by its ORDER;
//   • appearance — the background plane (DesktopBackgrounds): wallpapers and the machine
//                  background.
//
// At creation the native desktops are made to match the configured grid shape: surplus
// desktops are removed, missing ones created, then names and wallpapers imposed.
public sealed class DesktopGrid : IDisposable
{
	private static readonly ILogger Log = CompzeLogger.For<DesktopGrid>();

	private readonly SlionsVirtualDesktops _slionsDesktops;
	private readonly VirtualDesktopCapabilities _capabilities;
	private readonly ForegroundActivator _foregroundActivator;
	private readonly DesktopGridConfiguration _configuration;
	private readonly Desktop.FocusRestorer _focusRestorer;
	private readonly DesktopBackgrounds _backgrounds;
	private readonly DesktopTaskbars _taskbars;
	private readonly ConfiguredGridShape _shape;
	private readonly SynchronizationContext _ownerThread;
	private readonly ImposedDesktopConfiguration _imposed;
	private GridShape _realizedShape;

	public event Action<int>? CurrentChanged;
	public event Action? ConfigurationChangedExternally;
	public event Action? MachineBackgroundChanged;

	internal DesktopGrid(
		ConfiguredGridShape shape,
		bool renderWallpapers,
		ForegroundActivator foregroundActivator,
		VirtualDesktopCapabilities capabilities)
	{
		_shape = shape;
		_foregroundActivator = foregroundActivator;
		_capabilities = capabilities;
		// The UI thread's own context: background-thread desktop notifications are
		// marshalled onto it.
		_ownerThread = SynchronizationContext.Current
			?? throw new InvalidOperationException(
				$"{nameof(DesktopGrid)} must be created on the UI thread: it marshals background-thread desktop " +
				"notifications onto it to run their UI reactions (the relaunch on an external configuration change, " +
				"the tray refresh).");
		_slionsDesktops = new(capabilities);
		_configuration = DesktopGridConfiguration.Load();
		_focusRestorer = new(_slionsDesktops, _foregroundActivator);
		_backgrounds = new(_slionsDesktops, _configuration);
		_taskbars = new(_slionsDesktops);
		if (renderWallpapers)
		{
			_backgrounds.StartRendering();
		}

		// Raised on the notifying thread, not marshalled; the index follows the desktop order at
		// that moment.
		_slionsDesktops.CurrentChanged += id => CurrentChanged?.Invoke(_slionsDesktops.IndexOf(id));

		// Any change to the desktops made outside the app — added or removed desktops, a
		// rename, a reorder, a wallpaper change — is checked against what was imposed.
		_slionsDesktops.SetChanged += RaiseConfigurationChangedIfDesktopsChangedExternally;
		_slionsDesktops.Renamed += (_, _) => RaiseConfigurationChangedIfDesktopsChangedExternally();
		_slionsDesktops.OrderChanged += RaiseConfigurationChangedIfDesktopsChangedExternally;
		_slionsDesktops.WallpaperChanged += (_, _) => RaiseConfigurationChangedIfDesktopsChangedExternally();

		_backgrounds.MachineBackgroundChanged += () => MachineBackgroundChanged?.Invoke();
		// Must run last, because it relies on the configuration, backgrounds and events set up
		// above.
		_imposed = EnforceConfiguration();
	}

	// A desktop value per native desktop, in order, sharing the grid's live collaborators.
	public IReadOnlyList<Desktop> Desktops =>
		_slionsDesktops.OrderedDesktopIds()
			.Select(id => new Desktop(id, _slionsDesktops, _focusRestorer, _backgrounds, _taskbars, _configuration))
			.ToList();

	internal IReadOnlyList<ConfiguredDesktop> ConfiguredDesktops =>
		_configuration.Desktops;

	internal ConfiguredMachineBackground ConfiguredMachineBackground =>
		_configuration.MachineBackground;

	internal void PersistConfiguration(
		ConfiguredMachineBackground machineBackground,
		IReadOnlyList<ConfiguredDesktop> desktops) =>
		_configuration.Replace(machineBackground, desktops);

	// The grid's size (columns × rows) as realized at creation.
	public GridShape Shape => _realizedShape;

	public Desktop? Find(DesktopId id) => Desktops.FirstOrDefault(it => it.Id == id);

	// The current desktop's neighbour in the grid, or none when the move stays in place.
	public Desktop? NeighborOfCurrent(Direction direction, bool wrap)
	{
		var all = Desktops;
		// Single throws if no desktop, or more than one, reports itself current.
		var current = all.Single(it => it.IsCurrent);
		var neighbor = _realizedShape.Neighbor(current.ZeroBasedIndex, direction, wrap);
		// Returning null when the position is unchanged signals an edge reached without wrapping.
		return neighbor == current.ZeroBasedIndex ? null : all[neighbor];
	}

	// The window to work on: the foreground window's root owner, if the desktop authority
	// knows which desktop it is on; none for no foreground window or an unassigned one.
	public ManagedWindow? ForegroundWindowToMove()
	{
		var foreground = ManagedWindow.Foreground();
		if (foreground is not { } window)
		{
			return null;
		}

		// The OWNER, not the process's arbitrary current window — owned Explorer-pane
		// windows otherwise move without their folder.
		var resolved = new ManagedWindow(window.RootOwner.Handle);

		return _slionsDesktops.DesktopOf(resolved).IsAssigned
			? resolved
			: null;
	}

	public int CurrentIndex() => _slionsDesktops.IndexOf(_slionsDesktops.CurrentDesktopId());

	internal DesktopSwitchJourney BeginSwitchJourney() => new(_foregroundActivator);

	public void RefreshMachineBackground() => _backgrounds.RefreshMachineWallpaper();
	public void CaptureCurrentTaskbar() => _taskbars.CaptureCurrent();

	// Writes one picture to every desktop: the first configured desktop's wallpaper, or the
	// machine background's default image. Nothing is written when there is neither.
	public void NeutralizeWindowsWallpaper()
	{
		var uniformWindows = UniformWindowsPicture();
		if (uniformWindows is null)
		{
			return;
		}

		_slionsDesktops.SetWallpaperOnAllDesktops(uniformWindows);
	}

	/// <summary>
	/// An empty desktop list or a desktop with no wallpaper falls through to the machine default
	/// image.
	/// </summary>
	private string? UniformWindowsPicture() =>
		_configuration.Desktops.FirstOrDefault()?.Wallpaper
			?? _backgrounds.Machine.DefaultImagePath;

	public BackgroundMode CurrentBackgroundMode => _backgrounds.Machine.Mode;
	public Colour CurrentBackgroundColour => _backgrounds.Machine.Colour;
	public WallpaperFit CurrentBackgroundFit => _backgrounds.Machine.Fit;

	// Desktop notifications arrive on background threads; the check and the event run on
	// the owner thread.
	private void RaiseConfigurationChangedIfDesktopsChangedExternally() =>
		_ownerThread.Post(
			_ =>
			{
				// Desktops are observed when the posted work runs, not when notified, so a burst
				// of changes is checked against the latest state.
				if (_imposed.WasChangedExternally(_slionsDesktops.ObserveDesktops()))
				{
					ConfigurationChangedExternally?.Invoke();
				}
			},
			state: null);

	// Builds the configuration for the realized grid shape from the stored one and the
	// observed desktops, stores it, and imposes it onto the native desktops.
	private ImposedDesktopConfiguration EnforceConfiguration()
	{
		// The shape is fixed here, once; Shape reports this value even if the configured shape
		// changes later.
		_realizedShape = _shape.Current;
		var capacity = _realizedShape.DesktopCount;
		var configurationToImpose = GridConfigurationToImpose.For(
			capacity,
			_configuration.Desktops,
			observedDesktops: _slionsDesktops.ObserveDesktops());
		// Stored before imposing, so the saved configuration already matches the shape even if
		// imposing fails partway.
		_configuration.ReplaceAll(configurationToImpose.Desktops);

		// While rendering is on, the grid painter owns wallpapers, so the configured per-desktop
		// pictures are not written.
		var painter = _backgrounds.IsRendering ? WallpaperPainter.Grid : WallpaperPainter.Configuration;
		Impose(configurationToImpose, painter);
		// Shrinking and growing must leave exactly one native desktop per grid cell.
		Guard.Postcondition(_slionsDesktops.OrderedDesktopIds().Count == capacity);
		Log.Info($"Imposed configuration onto {capacity} desktop(s).");
		return new ImposedDesktopConfiguration(configurationToImpose.Desktops, painter, _capabilities);
	}

	// The order of every write below:
	//
	//   shrink → grow → machine background → name → paint.
	//
	// All per-desktop wallpapers are written in one call at the end.
	private void Impose(GridConfigurationToImpose target, WallpaperPainter painter)
	{
		// Removes from the end, so the desktops kept are the first ones in order and keep their
		// positions.
		for (var surplus = _slionsDesktops.OrderedDesktopIds().Count - target.Desktops.Count; surplus > 0; surplus--)
		{
			_slionsDesktops.Remove(_slionsDesktops.OrderedDesktopIds()[^1]);
		}

		for (var missing = target.Desktops.Count - _slionsDesktops.OrderedDesktopIds().Count; missing > 0; missing--)
		{
			_slionsDesktops.Create();
		}

		ImposeMachineBackground();

		// Observed again after resizing, because created desktops have no ids or names until now.
		var churnedDesktops = _slionsDesktops.ObserveDesktops();
		var namedPaintings = new List<(DesktopId DesktopId, string Wallpaper)>();
		foreach (var churned in churnedDesktops.Select((desktop, index) => (desktop, index)))
		{
			// Ordinal comparison: any difference in the name is a real difference.
			if (!string.Equals(churned.desktop.Name, target.Desktops[churned.index].Name, StringComparison.Ordinal))
			{
				_slionsDesktops.Rename(churned.desktop.Id, target.Desktops[churned.index].Name);
			}

			// Only configuration-driven painting writes per-desktop wallpapers, and only
			// for desktops that have one configured.
			if (painter == WallpaperPainter.Configuration)
			{
				var wallpaper = target.Desktops[churned.index].Wallpaper;
				// Paths are compared case-insensitively, as Windows paths are, so a change of case
				// alone causes no rewrite.
				if (wallpaper is not null && !SamePicture(churned.desktop.Wallpaper, wallpaper))
				{
					namedPaintings.Add((churned.desktop.Id, wallpaper));
				}
			}
		}

		if (namedPaintings.Count > 0)
		{
			// Skipped when there is nothing to change, avoiding a wallpaper write that would
			// trigger a change notification.
			_slionsDesktops.SetWallpaperPathOnExistingDesktops(namedPaintings);
		}
	}

	// Applies the configured machine background, if any, and refreshes the backgrounds.
	private void ImposeMachineBackground()
	{
		var machine = _configuration.MachineBackground;
		// With no configured machine background, the machine's current background is left as it
		// is.
		if (machine is null)
		{
			return;
		}

		// Mode before fit: entering picture mode from solid reapplies the stored image with
		// its then-current fit; the fit write then settles it.
		if (machine.Mode == BackgroundMode.SolidColour)
		{
			DesktopWallpaper.EnterSolidColourMode(machine.Colour);
		}
		else
		{
			DesktopWallpaper.EnterPictureMode(null);
		}

		DesktopWallpaper.SetFit(machine.Fit);

		// Refreshes after both writes, so it reads the settled mode and fit.
		_backgrounds.RefreshNow();
	}

	private static bool SamePicture(string? first, string second) =>
		StringComparer.OrdinalIgnoreCase.Equals(first, second);

	public void Dispose() => _slionsDesktops.Dispose();
}
