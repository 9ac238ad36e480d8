using System.Runtime.InteropServices;
using Quaviren.Desktops.Grid;
using Quaviren.Foundation;
using Quaviren.Windowing;
using Vanara.PInvoke;
using WindowsDesktop;

namespace Quaviren.Desktops;

/// Wraps the VirtualDesktop library's virtual desktops in this program's own desktop ids and events.
[AntiCorruptionLayer]
internal sealed class SlionsVirtualDesktops : IDisposable
{
	/// <summary>
	/// The HRESULT the desktop manager returns for a window it knows no desktop for.
	/// </summary>
	private const int TYPE_E_ELEMENTNOTFOUND = unchecked((int)0x8002802B);
    private readonly VirtualDesktopCapabilities _capabilities;
    private readonly Vanara.PInvoke.Shell32.IVirtualDesktopManager _desktopManager;

    public event Action<DesktopId> CurrentChanged;
    public event Action SetChanged;
    public event Action<DesktopId, string> WallpaperChanged;
    public event Action<DesktopId, string> Renamed;
    public event Action OrderChanged;

    public SlionsVirtualDesktops(VirtualDesktopCapabilities capabilities)
    {
        _capabilities = capabilities;
        // Subscribes on the apartment thread, the same thread every other call into the library
        // uses.
        App.ApartmentThread.Run(SubscribeToDesktopSystemNotifications);
        this._desktopManager = App.ApartmentThread.Run(
            () => (Vanara.PInvoke.Shell32.IVirtualDesktopManager)new Vanara.PInvoke.Shell32.VirtualDesktopManager());
    }

	/// Translates the library's virtual-desktop events into ours:
	///
	/// *	current desktop changed → <see cref="CurrentChanged"/>
	/// *	desktop created or destroyed → <see cref="SetChanged"/>
	/// *	desktop moved → <see cref="OrderChanged"/>
	/// * 	desktop rename/wallpaper → <see cref="Renamed"/>/<see cref="WallpaperChanged"/>
	private void SubscribeToDesktopSystemNotifications()
	{
		VirtualDesktop.CurrentChanged += this.OnSlionsCurrentChanged;
		VirtualDesktop.Created += this.OnSlionsDesktopCreated;
		VirtualDesktop.Destroyed += this.OnSlionsDesktopDestroyed;
		VirtualDesktop.Moved += this.OnSlionsDesktopMoved;
		VirtualDesktop.WallpaperChanged += this.OnSlionsWallpaperChanged;
		VirtualDesktop.Renamed += this.OnSlionsRenamed;
		// Reading the current desktop once makes the library connect now rather than on first use.
		_ = VirtualDesktop.Current;
	}
	/// AI: The memoized left-to-right desktop ids, refreshed only when the set or order changes
	public IReadOnlyList<DesktopId> OrderedDesktopIds() =>
		this.CachedOrder().Ids;

	/// <summary>
	/// -1 for an id not in the order.
	/// </summary>
	public int IndexOf(DesktopId desktop) =>
		this.CachedOrder().PositionById.GetValueOrDefault(desktop, -1);

	public DesktopId CurrentDesktopId() =>
		new DesktopId(
			App.ApartmentThread.Run(() =>
				VirtualDesktop
					.Current
					.Id));

	public IReadOnlyList<ObservedDesktop> ObserveDesktops() =>
		App.ApartmentThread.Run(() =>
			VirtualDesktop.GetDesktops()
				.Select( it => new ObservedDesktop(
					new DesktopId(it.Id),
					it.Name,
					it.WallpaperPath is { Length: > 0 } wallpaper ? wallpaper : null))
						.ToList());

	/// Guards the memoized desktop order, which is read and invalidated from several threads.
	private readonly Lock _cacheLock = new();

	private IReadOnlyList<DesktopId> _orderedIds;

	private Dictionary<DesktopId, int> _positionById;

	/// The one place the desktop order is read from the system, so every reader shares a cached answer.
	private (IReadOnlyList<DesktopId> Ids, IReadOnlyDictionary<DesktopId, int> PositionById) CachedOrder()
	{
		lock (this._cacheLock)
		{
			if (this._orderedIds is { } ids && this._positionById is { } positions)
			{
				return (ids, positions);
			}
		}
		var enumerated = App.ApartmentThread.Run(ReadDesktopIdsFromSystem);
		lock (this._cacheLock)
		{
			if (this._orderedIds is { } ids && this._positionById is { } positions)
			{
				return (ids, positions);
			}
			var positionById = new Dictionary<DesktopId, int>(enumerated.Count);
			for (var position = 0; position < enumerated.Count; position++)
			{
				// A duplicate id would keep its last position.
				positionById[enumerated[position]] = position;
			}
			this._orderedIds = enumerated;
			this._positionById = positionById;
			return (enumerated, positionById);
		}
	}

	private static List<DesktopId> ReadDesktopIdsFromSystem() =>
		[.. VirtualDesktop.GetDesktops()
			.Select(it => new DesktopId(it.Id))];

	private void InvalidateCache()
	{
		lock (this._cacheLock)
		{
			this._orderedIds = null;
			this._positionById = null;
		}
	}

	public string WallpaperPath(DesktopId desktop) =>
		App.ApartmentThread.Run(() =>
			VirtualDesktop
				.FromId(desktop.Value)
				?.WallpaperPath is { Length: > 0 } path
				? path
				: null
		);

	/// <summary>
	/// DesktopId.None when the system knows no desktop for the window; other COM failures
	/// propagate.
	/// </summary>
	public DesktopId DesktopOf(IWindow window) =>
		App.ApartmentThread.Run(() =>
		{
			try
			{
				return new DesktopId(this._desktopManager.GetWindowDesktopId(window.Handle));
			}
			catch (COMException exception) when (exception.HResult == TYPE_E_ELEMENTNOTFOUND)
			{
				return DesktopId.None; // Null Object for null opportunities
			}
		});

	public void Switch(DesktopId desktop) =>
		App.ApartmentThread.Run(
			() => LiveDesktop(desktop).Switch());

	public void Move(IWindow window, DesktopId desktop) =>
		App.ApartmentThread.Run(() =>
			VirtualDesktop.MoveToDesktop((nint)window.Handle, LiveDesktop(desktop)));

	public void Rename(DesktopId desktop, string name)
	{
		// Silently does nothing where desktops cannot be named.
		if (_capabilities.CanName is false)
		{
			return;
		}

		App.ApartmentThread.Run(() => LiveDesktop(desktop).Name = name);
	}

	public IReadOnlyList<(DesktopId Id, string Path)> SetWallpaperPathOnExistingDesktops(
		IReadOnlyList<(DesktopId Id, string Path)> pictures)
	{
		// Returns no applied pairs when per-desktop wallpapers are unsupported.
		if (_capabilities.CanSetPerDesktopWallpaper is false)
		{
			return [];
		}

		var applied = App.ApartmentThread.Run(() =>
		{
			var applied = new List<(DesktopId Id, string Path)>();
			foreach (var (desktopId, path) in pictures)
			{
				// Desktops that no longer exist are skipped and left out of the result.
				var desktop = VirtualDesktop.FromId(desktopId.Value);
				if (desktop is null)
				{
					continue;
				}

				desktop.WallpaperPath = path;
				applied.Add((desktopId, path));
			}

			return applied;
		});

		// Raises the events after leaving the apartment thread, so handlers do not run on it.
		foreach (var (desktop, path) in applied)
		{
			WallpaperChanged?.Invoke(desktop, path);
		}

		return applied;
	}

	public void SetWallpaperOnAllDesktops(string path)
	{
		if (this._capabilities.CanSetPerDesktopWallpaper is false)
		{
			return;
		}

		App.ApartmentThread.Run(() => VirtualDesktop.UpdateWallpaperForAllDesktops(path));

		// One event per desktop in the cached order, all with the same path.
		foreach (var desktop in OrderedDesktopIds())
		{
			WallpaperChanged?.Invoke(desktop, path);
		}
	}

	public void Move(IEnumerable<IWindow> windows, DesktopId desktop) =>
		App.ApartmentThread.Run(() =>
		{
			// Resolves the target once; throws before any window moves if it is gone.
			var liveDesktop = LiveDesktop(desktop);
			foreach (var window in windows)
			{
				VirtualDesktop.MoveToDesktop((nint)window.Handle, liveDesktop);
			}
		});

	public void Create()
	{
		App.ApartmentThread.Run(VirtualDesktop.Create);
		// Invalidates here as well as in the Created handler, so a read right after this call does
		// not return the old order.
		InvalidateCache();
	}

	public void Remove(DesktopId desktop)
	{
		App.ApartmentThread.Run(() => LiveDesktop(desktop).Remove());
		InvalidateCache();
	}

	// Throws when the desktop no longer exists.
	private static VirtualDesktop LiveDesktop(DesktopId desktop) =>
		VirtualDesktop.FromId(desktop.Value)
		??
		throw new System.InvalidOperationException($"Virtual desktop {desktop.Value} no longer exists.");

	private void OnSlionsCurrentChanged(object _, VirtualDesktopChangedEventArgs e)
	{
		CurrentChanged?.Invoke(new DesktopId(e.NewDesktop.Id));
	}

	private void OnSlionsDesktopCreated(object sender, VirtualDesktop e)
	{
		InvalidateCache();
		SetChanged?.Invoke();
	}

	private void OnSlionsDesktopDestroyed(object sender, VirtualDesktopDestroyEventArgs e)
	{
		InvalidateCache();
		SetChanged?.Invoke();
	}

	private void OnSlionsDesktopMoved(object sender, VirtualDesktopMovedEventArgs e)
	{
		InvalidateCache();
		OrderChanged?.Invoke();
	}

	private void OnSlionsRenamed(object sender, VirtualDesktopRenamedEventArgs e) =>
		Renamed?.Invoke(new DesktopId(e.Desktop.Id), e.Name);

	/// <summary>
	/// An empty wallpaper path is reported as null, matching ObserveDesktops and WallpaperPath.
	/// </summary>
	private void OnSlionsWallpaperChanged(object sender, VirtualDesktopWallpaperChangedEventArgs e) =>
		WallpaperChanged?.Invoke(new DesktopId(e.Desktop.Id), e.Path is { Length: > 0 } path ? path : null);

	/// Unsubscribes from the library's events and releases the desktop manager.
	public void Dispose()
	{
		// Unsubscribes on the apartment thread where the handlers were added, then releases the
		// manager for good; later DesktopOf calls cannot use it.
		App.ApartmentThread.Run(() =>
		{
			VirtualDesktop.CurrentChanged -= this.OnSlionsCurrentChanged;
			VirtualDesktop.Created -= this.OnSlionsDesktopCreated;
			VirtualDesktop.Destroyed -= this.OnSlionsDesktopDestroyed;
			VirtualDesktop.Moved -= this.OnSlionsDesktopMoved;
			VirtualDesktop.WallpaperChanged -= this.OnSlionsWallpaperChanged;
			VirtualDesktop.Renamed -= this.OnSlionsRenamed;
			Marshal.FinalReleaseComObject(this._desktopManager);
		});
	}
}
