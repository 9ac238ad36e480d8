/*
 * Keeps a cached snapshot of the top-level windows in OS z-order, each wrapped by kind: this
 * process's own windows, managed application windows with a desktop affinity, taskbars, or plain
 * RegistryWindows. Snapshot queries take the monitor and refresh when the snapshot is older than
 * 50 ms or was invalidated. A refresh reads the top-level handles and a desktop-affinity sweep,
 * drops wrappers for vanished handles, and re-mints only wrappers whose managed status changed, so
 * a window keeps its object across refreshes. Handles missing from the snapshot are minted on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compze.Internals.SystemCE.LinqCE;
using Quaviren.Core.Windows.Owned;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Core.Windows.Registry.NonManaged;
using Quaviren.Core.Windows.Registry.WindowsShellChrome;
using Quaviren.Foundation.Caching;
using Quaviren.Foundation.Infrastructure;
using Quaviren.Foundation.SystemEX.ThreadingEX.TasksEX;
using Quaviren.WindowsShellFacade.Desktops;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsShellFacade.WindowHandles.ApplicationViews;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Vanara.PInvoke;

namespace Quaviren.Core.Windows.Registry;

public sealed class WindowRegistry(
    NonManagedQuavirenWindows nonManagedQuavirenWindows,
    IWindowSystem windowSystem,
    DesktopAffinitySweep desktopAffinitySweep)
{
    private static readonly AmbientInstance<WindowRegistry> Ambient = new(nameof(WindowRegistry));

    // a snapshot younger than this is served without re-reading the OS
    private static readonly TimeSpan StalenessLimit = TimeSpan.FromMilliseconds(50);

    private readonly CacheExpirationHelper _snapshotExpiration = new(StalenessLimit);

    private readonly Compze.Threading.IMonitor _monitor = Compze.Threading.IMonitor.New();

    // windows minted so far, kept while their handle is still top-level
    private readonly Dictionary<WindowHandle, RegistryWindow> _windowsByHandle = [];

    private IReadOnlyList<RegistryWindow> _topLevelInZOrder = [];

    // desktop affinity per handle as of the last sweep
    private Dictionary<WindowHandle, DesktopAffinity> _desktopAffinityByHandle = [];

    private IReadOnlyList<RegistryWindow> TopLevelInZOrder
    {
        get => _topLevelInZOrder;
        set
        {
            // Numbers from the end of the list: for [A, B, C], C gets z-index 0, B 1 and A 2, so
            // the first entry carries the highest index.
            value.Reverse().Cast<IMutableRegistryWindow>().ForEach((it, index) => it.SetZIndex(index));
            _topLevelInZOrder = value;
        }
    }

    public static WindowRegistry Current => Ambient.Current;

    public static IDisposable InstallForProcess(WindowRegistry windowRegistry)
        => Ambient.InstallForProcess(windowRegistry);

    public static IDisposable InstallForCurrentTestContext(WindowRegistry windowRegistry)
        => Ambient.InstallForCurrentTestContext(windowRegistry);

    public IReadOnlyList<RegistryWindow> TopLevelWindows() => _monitor.Locked(() =>
    {
        EnsureFresh();
        return TopLevelInZOrder;
    });

    public RegistryWindow Of(WindowHandle handle) => _monitor.Locked(() =>
    {
        EnsureFresh();

        // a handle absent from the snapshot is minted ad hoc rather than rejected
        if (_windowsByHandle.TryGetValue(handle, out var window))
        {
            return window;
        }

        // The ad hoc wrapper is cached, so later lookups return the same object until a refresh
        // finds the handle no longer top-level, but it is not added to the z-order list.
        var minted = Mint(handle, AffinityOf(handle));
        _windowsByHandle[handle] = minted;
        return minted;
    });

    public RegistryWindow? ForegroundWindow
    {
        // The OS foreground query runs outside the monitor; only the Of lookup takes it, and NULL
        // yields null without minting anything.
        get { var foregroundWindow = windowSystem.GetForegroundWindow(); return foregroundWindow == HWND.NULL ? null : Of(foregroundWindow); }
    }

    // hit-tests the live OS z-order at a screen point and resolves the root window there
    public RegistryWindow? TopLevelAt(ScreenPoint point)
    {
        // The int casts truncate, so a point at (10.7, 20.2) is hit-tested at (10, 20).
        var hWndAtPoint = windowSystem.WindowFromPoint(new POINT((int)point.Right, (int)point.Down));
        if (hWndAtPoint == HWND.NULL)
        {
            return null;
        }

        // GA_ROOT walks the parent chain, so a hit on a child control resolves to its top-level
        // window; owners are not followed.
        var topLevel = windowSystem.GetAncestor(hWndAtPoint, User32.GetAncestorFlag.GA_ROOT);
        return topLevel == HWND.NULL ? null : Of(topLevel);
    }

    public IReadOnlyList<Taskbar> Taskbars() => [.. TopLevelWindows().OfType<Taskbar>()];

    public IReadOnlyList<Taskbar> VisibleTaskbars() => [.. Taskbars().Where(it => it.IsVisible)];

    public IReadOnlyList<ManagedWindow> ManagedWindows() => [.. TopLevelWindows().OfType<ManagedWindow>()];

    public ManagedWindow? ForegroundManagedWindow() => ForegroundWindow as ManagedWindow;

    public ManagedWindow? MovableManagedWindowAt(ScreenPoint screenPoint) => TopLevelAt(screenPoint) as ManagedWindow;

    /// <summary>
    /// Only marks the snapshot expired; the next query pays for the re-read.
    /// </summary>
    public void Invalidate() => _monitor.Locked(_snapshotExpiration.MarkExpired);

    // desktop affinity of every visible managed window in the current snapshot
    internal Dictionary<WindowHandle, DesktopAffinity> VisibleManagedAffinities() => _monitor.Locked(() =>
    {
        EnsureFresh();
        return TopLevelInZOrder.OfType<ManagedWindow>()
            .Where(it => it.IsVisible)
            .ToDictionary(it => it.Handle, it => it.DesktopAffinity);
    });

    /// <summary>
    /// Must run with the monitor held, and every caller invokes it inside _monitor.Locked.
    /// </summary>
    private void EnsureFresh() => _snapshotExpiration.RefreshIfStale(Refresh);

    // re-reads the OS z-order into the snapshot without waiting for it to go stale
    internal void RereadZOrderFromOs() => _monitor.Locked(() =>
    {
        List<RegistryWindow> fromOs = [];
        // Reuses the affinities of the last sweep, keeps wrappers for vanished handles and leaves
        // the staleness timer untouched.
        fromOs.AddRange(WindowHandle.AllTopLevel().Select(TruthfulWindowFor));
        TopLevelInZOrder = fromOs;
    });

    private RegistryWindow TruthfulWindowFor(WindowHandle handle)
    {
        var affinity = AffinityOf(handle);
        // Re-mints when the handle is new or its wrapper's managed status disagrees with the
        // current check, e.g. a plain RegistryWindow whose affinity appeared in the latest sweep
        // becomes a ManagedWindow.
        if (!_windowsByHandle.TryGetValue(handle, out var window) || (window is ManagedWindow) != ShouldBeManaged(handle, affinity))
        {
            _windowsByHandle[handle] = window = Mint(handle, affinity);
        }
        // A managed wrapper that is kept still receives the fresh affinity.
        if (window is ManagedWindow managed)
        {
            ((IMutableManagedWindow)managed).SetAffinity(affinity);
        }
        return window;
    }

    // a handle without an entry of its own inherits the entry of its root owner
    private DesktopAffinity? AffinityOf(WindowHandle handle)
        => _desktopAffinityByHandle.TryGetValue(handle, out var own) ? own
            : handle.RootOwner() is var root && root != handle
                ? _desktopAffinityByHandle.GetValueOrDefault(root)
                : null;

    // the kind check keeps shell windows such as taskbars out of the managed set
    private bool ShouldBeManaged(WindowHandle handle, DesktopAffinity? affinity)
        => affinity is not null && !nonManagedQuavirenWindows.Contains(handle) && handle.Kind == WindowKind.UnknownPotentiallyApplication;

    private RegistryWindow Mint(WindowHandle handle, DesktopAffinity? affinity)
    {
        // Checks run in order: own windows first, then managed, then taskbar by kind, else a plain
        // RegistryWindow.
        if (nonManagedQuavirenWindows.Contains(handle)) return new NonManagedQuavirenWindow(handle, this);
        // ShouldBeManaged has just ruled out a null affinity, which is what the null-forgiving
        // operator relies on.
        if (ShouldBeManaged(handle, affinity)) return new ManagedWindow(handle, affinity!, this);
        return handle.Kind == WindowKind.Taskbar ? new Taskbar(handle, this) : new RegistryWindow(handle, this);
    }

    private void Refresh()
    {
        var topLevel = WindowHandle.AllTopLevel();
        // Handles are read before the sweep, so a window created in between has no entry and stays
        // unmanaged until a later refresh, unless its root owner has one.
        _desktopAffinityByHandle = TaskEX.RunSync(desktopAffinitySweep.Read);

        var liveHandles = new HashSet<WindowHandle>(topLevel);
        // ToList copies the stale keys first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (var stale in _windowsByHandle.Keys.Where(it => !liveHandles.Contains(it)).ToList())
        {
            _windowsByHandle.Remove(stale);
        }

        List<RegistryWindow> reconciled = [];
        reconciled.AddRange(topLevel.Select(TruthfulWindowFor));
        // Assigning through the property renumbers every z-index.
        TopLevelInZOrder = reconciled;
    }
}
