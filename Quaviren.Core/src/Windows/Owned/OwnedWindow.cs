/*
 * Tracks, in a lock-guarded set behind an ambient instance, the window handles this process
 * created itself, and provides their base class. Disposing that base unregisters the handle, runs
 * the subclass hook, then releases the native handle. The registry consults the set so such
 * windows are never minted as managed.
 */
using System;
using System.Collections.Generic;
using Compze.Contracts;
using Quaviren.Core.Windows.Registry;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Vanara.PInvoke;

namespace Quaviren.Core.Windows.Owned;

// the windows this process created itself, which the registry never manages
public sealed class NonManagedQuavirenWindows
{
    private readonly Compze.Threading.IMonitor _gate = Compze.Threading.IMonitor.New();
    /// <summary>
    /// Being a set, registering the same handle twice keeps one entry, and forgetting an unknown
    /// handle does nothing.
    /// </summary>
    private readonly HashSet<WindowHandle> _handles = [];

    public static NonManagedQuavirenWindows Current => Ambient.Current;
    private static readonly AmbientInstance<NonManagedQuavirenWindows> Ambient = new(nameof(NonManagedQuavirenWindows));

    public static IDisposable InstallForProcess(NonManagedQuavirenWindows nonManagedQuavirenWindows)
        => Ambient.InstallForProcess(nonManagedQuavirenWindows);

    public static IDisposable InstallForCurrentTestContext(NonManagedQuavirenWindows nonManagedQuavirenWindows)
        => Ambient.InstallForCurrentTestContext(nonManagedQuavirenWindows);

    public void Register(IWindow window) => _gate.Locked(() => _handles.Add(window.Handle));

    public void Forget(WindowHandle handle) => _gate.Locked(() => _handles.Remove(handle));

    internal bool Contains(WindowHandle handle) => _gate.Locked(() => _handles.Contains(handle));
}

public abstract class OwnedWindow : IDisposable, IOwnedWindow
{
    private readonly OwnedWindowHandle _handle;

    public WindowHandle Handle => _handle;

    private protected OwnedWindow(OwnedWindowHandle handle) { _handle = handle; }

    public void Dispose()
    {
        // The order is forget, then hook, then handle disposal, so OnDisposing still sees a live
        // native handle that is already out of the non-managed set.
        NonManagedQuavirenWindows.Current.Forget(Handle);
        OnDisposing();
        _handle.Dispose();
    }

    protected virtual void OnDisposing() { }
}
