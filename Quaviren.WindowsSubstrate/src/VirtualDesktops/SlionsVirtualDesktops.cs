/*
 * Adapts the VirtualDesktop library's desktops to DesktopId values and the IVirtualDesktops
 * operations, running the library and COM calls made by its methods on the apartment thread. The
 * constructor subscribes to the library's notifications on that thread and creates the shell's
 * desktop manager COM object, which only DesktopOf uses. Each notification is republished on the
 * event bus as an IVirtualDesktopEvent. The creation, destruction and move handlers, as well as
 * Create and Remove, clear the memoized desktop order that OrderedDesktopIds and IndexOf read.
 * Dispose removes the subscriptions on the same thread and releases the manager.
 */
using System.Runtime.InteropServices;
using Quaviren.Events;
using Quaviren.Foundation.COM;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.Events.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Vanara.PInvoke;
using WindowsDesktop;

namespace Quaviren.WindowsSubstrate.VirtualDesktops;

/// Wraps the VirtualDesktop library's virtual desktops in this program's own desktop ids and publishes their
/// changes as <see cref="IVirtualDesktopEvent"/>s on the event bus.
[AntiCorruptionLayer]
public sealed class SlionsVirtualDesktops : IVirtualDesktops
{
	/// <summary>
	/// The COM error that DesktopOf maps to DesktopId.None instead of rethrowing; unchecked lets
	/// the hex value, which is above int.MaxValue, wrap to the negative number that
	/// COMException.HResult reports.
	/// </summary>
	private const int TYPE_E_ELEMENTNOTFOUND = unchecked((int)0x8002802B);
    private readonly IApartmentThread _apartmentThread;
    private readonly VirtualDesktopCapabilities _capabilities;
    private readonly EventBus _eventBus;
    private readonly Vanara.PInvoke.Shell32.IVirtualDesktopManager _desktopManager;

    public SlionsVirtualDesktops(IApartmentThread apartmentThread, VirtualDesktopCapabilities capabilities, EventBus eventBus)
    {
        _apartmentThread = apartmentThread;
        _capabilities = capabilities;
        _eventBus = eventBus;
        // Subscribes before the manager is created, so the library's notifications can reach the
        // handlers, and clear the cache, from this point on.
        _apartmentThread.Run(SubscribeToDesktopSystemNotifications);
        this._desktopManager = _apartmentThread.Run(
            () => (Vanara.PInvoke.Shell32.IVirtualDesktopManager)new Vanara.PInvoke.Shell32.VirtualDesktopManager());
    }

	/// Translates the library's virtual-desktop events into ours:
	///
	/// *	current desktop changed → <see cref="IVirtualDesktopEvent.BecameCurrent"/>
	/// *	desktop created or destroyed → <see cref="IVirtualDesktopEvent.Created"/>/<see cref="IVirtualDesktopEvent.Destroyed"/>
	/// *	desktop moved → <see cref="IVirtualDesktopEvent.Reordered"/>
	/// * 	desktop rename/wallpaper → <see cref="IVirtualDesktopEvent.Renamed"/>/<see cref="IVirtualDesktopEvent.WallpaperChanged"/>
	private void SubscribeToDesktopSystemNotifications()
	{
		VirtualDesktop.CurrentChanged += this.OnSlionsCurrentChanged;
		VirtualDesktop.Created += this.OnSlionsDesktopCreated;
		VirtualDesktop.Destroyed += this.OnSlionsDesktopDestroyed;
		VirtualDesktop.Moved += this.OnSlionsDesktopMoved;
		VirtualDesktop.WallpaperChanged += this.OnSlionsWallpaperChanged;
		VirtualDesktop.Renamed += this.OnSlionsRenamed;
		// Reads the current desktop once on the apartment thread right after subscribing, and
		// discards the result.
		_ = VirtualDesktop.Current;
	}
	/// The memoized left-to-right desktop ids, refreshed only when the set or order changes
	public IReadOnlyList<DesktopId> OrderedDesktopIds() =>
		this.CachedOrder().Ids;

	/// <summary>
	/// Gives -1 for an id that is not in the current order, such as a destroyed desktop;
	/// Desktop.ZeroBasedIndex passes that -1 on unchanged.
	/// </summary>
	public int IndexOf(DesktopId desktop) =>
		this.CachedOrder().PositionById.GetValueOrDefault(desktop, -1);

	public DesktopId CurrentDesktopId() =>
		new DesktopId(
			_apartmentThread.Run(() =>
				VirtualDesktop
					.Current
					.Id));

	/// <summary>
	/// An empty wallpaper path becomes null despite the non-nullable string, so callers see one
	/// value for "no picture".
	/// </summary>
	public IReadOnlyList<ObservedDesktop> ObserveDesktops() =>
		_apartmentThread.Run(() =>
			VirtualDesktop.GetDesktops()
				.Select( it => new ObservedDesktop(
					new DesktopId(it.Id),
					it.Name,
					it.WallpaperPath is { Length: > 0 } wallpaper ? wallpaper : null!))
						.ToList());

	/// Guards the memoized desktop order, which is read and invalidated from several threads.
	private readonly Lock _cacheLock = new();

	/// <summary>
	/// Set and cleared together under _cacheLock; when either is null, nothing is cached and the
	/// next CachedOrder call enumerates.
	/// </summary>
	private IReadOnlyList<DesktopId>? _orderedIds;

	private Dictionary<DesktopId, int>? _positionById;

	/// Counts the invalidations, so an order read from the system while one happened is handed back but not kept.
	private int _invalidations;

	/// The one place the desktop order is read from the system, so every reader shares a cached answer.
	private (IReadOnlyList<DesktopId> Ids, IReadOnlyDictionary<DesktopId, int> PositionById) CachedOrder()
	{
		// The system is read outside the lock, so a slow apartment-thread call never blocks other
		// readers or InvalidateCache. The counter snapshot taken here is compared afterwards: if a
		// reader copies 3 and a Created notification bumps it to 4 during the read, the reader
		// still returns its list but does not cache it, so the next call enumerates again.
		int invalidations;
		lock (this._cacheLock)
		{
			if (this._orderedIds is { } ids && this._positionById is { } positions)
			{
				return (ids, positions);
			}
			invalidations = this._invalidations;
		}
		var enumerated = _apartmentThread.Run(ReadDesktopIdsFromSystem);
		lock (this._cacheLock)
		{
			// Another thread may have filled the cache while this one was enumerating; its answer
			// is returned so that every reader shares the same instances.
			if (this._orderedIds is { } ids && this._positionById is { } positions)
			{
				return (ids, positions);
			}
			var positionById = new Dictionary<DesktopId, int>(enumerated.Count);
			for (var position = 0; position < enumerated.Count; position++)
			{
				// Maps each id to its left-to-right position, e.g. ids [A, B, C] give A→0, B→1,
				// C→2.
				positionById[enumerated[position]] = position;
			}
			if (invalidations != this._invalidations)
			{
				return (enumerated, positionById);
			}
			this._orderedIds = enumerated;
			this._positionById = positionById;
			return (enumerated, positionById);
		}
	}

	private static List<DesktopId> ReadDesktopIdsFromSystem() =>
		[.. VirtualDesktop.GetDesktops()
			.Select(it => new DesktopId(it.Id))];

	/// <summary>
	/// Incrementing the counter under the same lock that guards the reads lets a CachedOrder call
	/// that is still enumerating detect that its result may be stale.
	/// </summary>
	private void InvalidateCache()
	{
		lock (this._cacheLock)
		{
			this._orderedIds = null;
			this._positionById = null;
			this._invalidations++;
		}
	}

	/// <summary>
	/// Gives null both for an id the library no longer knows and for a desktop with an empty
	/// wallpaper path.
	/// </summary>
	public string WallpaperPath(DesktopId desktop) =>
		_apartmentThread.Run(() =>
			VirtualDesktop
				.FromId(desktop.Value)
				?.WallpaperPath is { Length: > 0 } path
				? path
				: null!
		);

	/// <summary>
	/// Only the element-not-found COM error becomes DesktopId.None; any other COM failure
	/// propagates to the caller.
	/// </summary>
	public DesktopId DesktopOf(HWND window) =>
		_apartmentThread.Run(() =>
		{
			try
			{
				return new DesktopId(this._desktopManager.GetWindowDesktopId(window));
			}
			catch (COMException exception) when (exception.HResult == TYPE_E_ELEMENTNOTFOUND)
			{
				return DesktopId.None; // Null Object for null opportunities
			}
		});

	public void Switch(DesktopId desktop) =>
		_apartmentThread.Run(
			() => LiveDesktop(desktop).Switch());

	public void Move(HWND window, DesktopId desktop) =>
		_apartmentThread.Run(() =>
			VirtualDesktop.MoveToDesktop((nint)window, LiveDesktop(desktop)));

	public void Rename(DesktopId desktop, string name)
	{
		// Renaming is silently skipped when the capability is off, so callers get no error.
		if (_capabilities.CanName is false)
		{
			return;
		}

		_apartmentThread.Run(() => LiveDesktop(desktop).Name = name);
	}

	public void SetWallpaper(DesktopId desktop, string picturePath) =>
		SetWallpaperPathOnExistingDesktops([(desktop, picturePath)]);

	/// <summary>
	/// Unknown ids are skipped rather than thrown for as LiveDesktop would. The result lists only
	/// the pairs that were applied, in input order, and is empty when per-desktop wallpaper is
	/// unsupported.
	/// </summary>
	public IReadOnlyList<(DesktopId Id, string Path)> SetWallpaperPathOnExistingDesktops(
		IReadOnlyList<(DesktopId Id, string Path)> pictures)
	{
		if (_capabilities.CanSetPerDesktopWallpaper is false)
		{
			return [];
		}

		return _apartmentThread.Run(() =>
		{
			var applied = new List<(DesktopId Id, string Path)>();
			foreach (var (desktopId, path) in pictures)
			{
				var desktop = VirtualDesktop.FromId(desktopId.Value);
				if (desktop is null)
				{
					continue;
				}

				desktop.WallpaperPath = path;
				applied.Add((desktopId, path));
			}

			// Each applied picture is published by the library's own wallpaper notification.
			return applied;
		});
	}

	public void SetWallpaperOnAllDesktops(string path)
	{
		if (this._capabilities.CanSetPerDesktopWallpaper is false)
		{
			return;
		}

		// The library notifies each desktop's new picture, which publishes one event per desktop.
		_apartmentThread.Run(() => VirtualDesktop.UpdateWallpaperForAllDesktops(path));
	}

	/// <summary>
	/// Resolves the desktop once, so a missing desktop throws before any window moves; a failure
	/// partway through leaves the earlier windows already moved.
	/// </summary>
	public void Move(IEnumerable<HWND> windows, DesktopId desktop) =>
		_apartmentThread.Run(() =>
		{
			var liveDesktop = LiveDesktop(desktop);
			foreach (var window in windows)
			{
				VirtualDesktop.MoveToDesktop((nint)window, liveDesktop);
			}
		});

	public void Create()
	{
		// Clears the cache here as well, so a read right after Create returns enumerates again
		// even if the library's Created notification has not run yet.
		_apartmentThread.Run(VirtualDesktop.Create);
		InvalidateCache();
	}

	public void Remove(DesktopId desktop)
	{
		_apartmentThread.Run(() => LiveDesktop(desktop).Remove());
		InvalidateCache();
	}

	// Throws when the desktop no longer exists.
	private static VirtualDesktop LiveDesktop(DesktopId desktop) =>
		VirtualDesktop.FromId(desktop.Value)
		??
		throw new System.InvalidOperationException($"Virtual desktop {desktop.Value} no longer exists.");

	/// <summary>
	/// Changing the current desktop leaves the set and order of desktops untouched, so this
	/// handler, like the rename and wallpaper handlers, keeps the cached order.
	/// </summary>
	private void OnSlionsCurrentChanged(object? _, VirtualDesktopChangedEventArgs e)
	{
		_eventBus.Publish(new VirtualDesktopEvent.BecameCurrent(new DesktopId(e.NewDesktop.Id)));
	}

	private void OnSlionsDesktopCreated(object? sender, VirtualDesktop e)
	{
		// Clearing the cache before publishing means a subscriber that reads OrderedDesktopIds
		// while handling the event enumerates again instead of getting the old order.
		InvalidateCache();
		_eventBus.Publish(new VirtualDesktopEvent.Created(new DesktopId(e.Id)));
	}

	private void OnSlionsDesktopDestroyed(object? sender, VirtualDesktopDestroyEventArgs e)
	{
		InvalidateCache();
		_eventBus.Publish(new VirtualDesktopEvent.Destroyed(new DesktopId(e.Destroyed.Id)));
	}

	private void OnSlionsDesktopMoved(object? sender, VirtualDesktopMovedEventArgs e)
	{
		InvalidateCache();
		_eventBus.Publish(new VirtualDesktopEvent.Reordered(new DesktopId(e.Desktop.Id)));
	}

	private void OnSlionsRenamed(object? sender, VirtualDesktopRenamedEventArgs e) =>
		_eventBus.Publish(new VirtualDesktopEvent.Renamed(new DesktopId(e.Desktop.Id), e.Name));

	/// <summary>
	/// An empty path is published as null, matching what ObserveDesktops and WallpaperPath return.
	/// </summary>
	private void OnSlionsWallpaperChanged(object? sender, VirtualDesktopWallpaperChangedEventArgs e) =>
		_eventBus.Publish(new VirtualDesktopEvent.WallpaperChanged(new DesktopId(e.Desktop.Id), e.Path is { Length: > 0 } path ? path : null!));

	/// Unsubscribes from the library's events and releases the desktop manager.
	public void Dispose()
	{
		// Unsubscribes on the apartment thread, the same thread the constructor subscribed on, and
		// releases the manager there too.
		_apartmentThread.Run(() =>
		{
			VirtualDesktop.CurrentChanged -= this.OnSlionsCurrentChanged;
			VirtualDesktop.Created -= this.OnSlionsDesktopCreated;
			VirtualDesktop.Destroyed -= this.OnSlionsDesktopDestroyed;
			VirtualDesktop.Moved -= this.OnSlionsDesktopMoved;
			VirtualDesktop.WallpaperChanged -= this.OnSlionsWallpaperChanged;
			VirtualDesktop.Renamed -= this.OnSlionsRenamed;
			// Only a runtime-callable wrapper has a COM reference to release.
			if (Marshal.IsComObject(this._desktopManager)) Marshal.FinalReleaseComObject(this._desktopManager);
		});
	}
}
