using Compze.Internals.Logging;
using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops.Windows;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Events;
using Quaviren.Foundation.COM;
using Quaviren.Geometry;
using Quaviren.Settings.Desktops;
using Quaviren.WindowsShellFacade.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.Events.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.Events.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using Quaviren.Desktops.Switching;


namespace Quaviren.Desktops.Grid;

// The desktop grid: three coordinated domains underneath it.
//
//   • position   — the native desktops (IVirtualDesktops), which are also the
//                  authority over which desktop is current;
//   • data       — the configuration (DesktopGridConfiguration): what each desktop IS,
//                  positioned purely by its ORDER;
//   • appearance — the background plane (DesktopBackgrounds): wallpapers and the machine
//                  background.
//
// The supervisor imposes the configured grid onto the native desktops before the worker starts;
// the grid here only reads them, in the configured shape.
public sealed class DesktopGrid : IDisposable
{
	private static readonly ILogger Log = CompzeLogger.For<DesktopGrid>();

	private readonly IVirtualDesktops _virtualDesktops;
	private readonly ForegroundSeizer _foregroundSeizer;
	private readonly IApartmentThread _apartmentThread;
	private readonly VirtualScreen _screen;
	private readonly WindowRegistry _registry;
	private readonly DesktopGridConfiguration _configuration;
	private readonly ForegroundRestorer _focusRestorer;
	private readonly DesktopBackgrounds _backgrounds;
	private readonly DesktopTaskbars _taskbars;
	private readonly GridShape _realizedShape;
	private readonly IDisposable _subscription;
	private bool _shutDown;

	public event Action<int>? CurrentChanged;
	public event Action? MachineBackgroundChanged;

	internal DesktopGrid(
		ConfiguredGridShape shape,
		ForegroundSeizer foregroundSeizer,
		IVirtualDesktops virtualDesktops,
		IApartmentThread apartmentThread,
		VirtualScreen screen,
		WindowRegistry registry,
		DesktopGridConfiguration configuration,
		ForegroundRestorer foregroundRestorer,
		DesktopBackgrounds backgrounds,
		DesktopTaskbars taskbars,
		EventBus eventBus)
	{
		// The shape is fixed here, once; Shape reports this value even if the configured shape
		// changes later.
		_realizedShape = shape.Current;
		_foregroundSeizer = foregroundSeizer;
		_virtualDesktops = virtualDesktops;
		_apartmentThread = apartmentThread;
		_screen = screen;
		_registry = registry;
		_configuration = configuration;
		_focusRestorer = foregroundRestorer;
		_backgrounds = backgrounds;
		_taskbars = taskbars;

		// Raised on the notifying thread, not marshalled; the index follows the desktop order at
		// that moment.
		_subscription = eventBus.Subscribe()
			.For<IVirtualDesktopEvent.BecameCurrent>(it => CurrentChanged?.Invoke(_virtualDesktops.IndexOf(it.Desktop)))
			// The machine background is re-read off the notifying thread; listeners hear only a
			// genuine change.
			.For<IMachineBackgroundEvent.Changed>(_ => _backgrounds.RefreshMachineWallpaper());
		_backgrounds.MachineBackgroundChanged += RaiseMachineBackgroundChanged;
		Log.Info($"Desktop grid {_realizedShape.Rows}x{_realizedShape.Cols} over {_virtualDesktops.OrderedDesktopIds().Count} desktop(s).");
	}

	// A desktop value per native desktop, in order, sharing the grid's live collaborators.
	public IReadOnlyList<Desktop> Desktops =>
		_virtualDesktops.OrderedDesktopIds()
			.Select(id => new Desktop(id, _virtualDesktops, _focusRestorer, _backgrounds, _taskbars, _configuration, _registry, _screen))
			.ToList();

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
		// Returning null when the position is unchanged signals an edge reached without wrapping;
		// a cell the native desktops don't fill has no desktop either.
		return neighbor == current.ZeroBasedIndex || neighbor >= all.Count ? null : all[neighbor];
	}

	// The group to work on: the foreground window's root owner and the windows it owns, if the
	// root is on a desktop of its own; none for no foreground window, or one shown everywhere.
	public ForegroundWindowGroup? ForegroundGroupToMove()
	{
		if (_registry.ForegroundManagedWindow() is not { } foreground)
		{
			return null;
		}

		// The OWNER, not the process's arbitrary current window — owned Explorer-pane
		// windows otherwise move without their folder.
		if (foreground.RootOwner is not ManagedWindow root || root.DesktopAffinity is not DesktopAffinity.SpecificDesktop on)
		{
			return null;
		}

		var group = Find(on.Desktop)?.OwnerGroupOf(root) ?? [root];
		return new ForegroundWindowGroup(root, group);
	}

	public int CurrentIndex() => _virtualDesktops.IndexOf(_virtualDesktops.CurrentDesktopId());

	internal DesktopSwitchJourney BeginSwitchJourney() => new(_foregroundSeizer, _apartmentThread);

	public void RefreshMachineBackground() => _backgrounds.RefreshMachineWallpaper();

	public void CaptureCurrentTaskbar() => _taskbars.CaptureCurrent();

	/// <summary>
	/// Captures the current desktop's taskbars on the apartment thread, so the caller goes on (to
	/// show an overlay that stays cloaked until its first frame) while the screen is read.
	/// </summary>
	public void BeginCaptureCurrentTaskbar() => _apartmentThread.Post(() =>
	{
		if (!_shutDown) _taskbars.CaptureCurrent();
	});

	private void RaiseMachineBackgroundChanged() => MachineBackgroundChanged?.Invoke();

	/// <summary>
	/// Stops listening to the desktops and lets queued apartment work see the grid as shut down.
	/// Safe to call more than once.
	/// </summary>
	public void Shutdown()
	{
		if (_shutDown) return;
		_shutDown = true;
		_subscription.Dispose();
		_backgrounds.MachineBackgroundChanged -= RaiseMachineBackgroundChanged;
	}

	public void Dispose() => Shutdown();
}
