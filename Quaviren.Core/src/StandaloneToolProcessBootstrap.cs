/*
 * Builds the process-wide window system, event bus, non-managed window store, window registry,
 * shadow setting and owned-window fabric, and installs each one for the process through its own
 * InstallForProcess call. The window registry is built over the same window system and non-managed
 * store instances installed just before it, plus a desktop affinity sweep over shell application
 * views. Install returns one disposable that holds all six installation handles and disposes them
 * in reverse order.
 */
using Quaviren.Core.Windows.Owned;
using Quaviren.Core.Windows.Registry;
using Quaviren.Events;
using Quaviren.WindowsShellFacade.WindowHandles.ApplicationViews;
using Quaviren.WindowsSubstrate;
using Quaviren.WindowsSubstrate.Abstractions.ApplicationViews;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.Settings;
using Quaviren.WindowsSubstrate.ApplicationViews;
using Quaviren.WindowsSubstrate.Settings;
using Quaviren.WindowsSubstrate.OwnedWindows;
using Quaviren.WindowsSubstrate.WindowSystem;

namespace Quaviren.Core;

/// <summary>Installs the process-lifetime instances a standalone tool process needs: the Win32 window system, the
/// cross-process event bus, the non-managed window store, the window registry, the shadow setting and the owned-window
/// fabric.</summary>
public static class StandaloneToolProcessBootstrap
{
    /// <summary>Installs the process-lifetime instances and returns the disposable removing all of them.</summary>
    public static IDisposable Install()
    {
        // Kept in a local, not just installed, so the registry below receives this same instance.
        Win32WindowSystem windowSystem = new();
        var installedWindowSystem = Quaviren.WindowsSubstrate.Abstractions.WindowSystem.IWindowSystem.InstallForProcess(windowSystem);

        var installedEventBus = EventBus.InstallForProcess(new EventBus());

        // Also kept in a local so the registry is built over the very store that gets installed.
        NonManagedQuavirenWindows nonManagedQuavirenWindows = new();
        IDisposable installedNonManagedQuavirenWindows = NonManagedQuavirenWindows.InstallForProcess(nonManagedQuavirenWindows);

        ApplicationViewReader applicationViewReader = new(new ShellComApplicationViews());
        // The sweep reads application views through the shell COM layer and is handed only to the
        // registry.
        DesktopAffinitySweep applicationViewSweep = new(applicationViewReader);
        var installedWindowRegistry = WindowRegistry.InstallForProcess(new WindowRegistry(nonManagedQuavirenWindows, windowSystem, applicationViewSweep));

        var installedShowShadows = IShowShadowsUnderWindowsSetting.InstallForProcess(new Win32ShowShadowsUnderWindowsSetting());

        var installedOwnedWindowFabric = IOwnedWindowFabric.InstallForProcess(new Win32OwnedWindowFabric());

        return new Installation(installedWindowSystem, installedEventBus, installedNonManagedQuavirenWindows, installedWindowRegistry, installedShowShadows, installedOwnedWindowFabric);
    }

    /// <summary>
    /// Holds the six installation handles captured by the primary constructor; Dispose is their
    /// sole use.
    /// </summary>
    private sealed class Installation(
        IDisposable installedWindowSystem,
        IDisposable installedEventBus,
        IDisposable installedNonManagedQuavirenWindows,
        IDisposable installedWindowRegistry,
        IDisposable installedShowShadows,
        IDisposable installedOwnedWindowFabric)
        : IDisposable
    {
        public void Dispose()
        {
            // Runs in reverse install order, so the registry handle is disposed before the store
            // and window system it was built over.
            installedOwnedWindowFabric.Dispose();
            installedShowShadows.Dispose();
            installedWindowRegistry.Dispose();
            installedNonManagedQuavirenWindows.Dispose();
            installedEventBus.Dispose();
            installedWindowSystem.Dispose();
        }
    }
}
