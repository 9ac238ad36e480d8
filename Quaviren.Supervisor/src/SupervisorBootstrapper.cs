/*
 * Wires the supervisor process together. Bootstrap installs the process-wide window system, event
 * bus, non-managed windows and window registry, registers those same instances with the registrar
 * next to container-built components, then builds the container. It installs displays process-wide
 * from the container, resolves the Supervisor and hands its superseded callback to the
 * single-instance manager. Each install returns a handle, and BootstrappedSupervisor keeps these
 * with the container so that one Dispose undoes them all.
 */
using Compze.DependencyInjection;
using Compze.DependencyInjection.Abstractions;
using Compze.DependencyInjection.Microsoft;
using Quaviren.Bootstrapping;
using Quaviren.Core.Windows.Owned;
using Quaviren.Core.Windows.Registry;
using Quaviren.Events;
using Quaviren.Foundation;
using Quaviren.Foundation.COM;
using Quaviren.WindowsShellFacade.WindowHandles.ApplicationViews;
using Quaviren.WindowsSubstrate.Abstractions.Displays;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.NotificationArea;
using Quaviren.WindowsSubstrate.Abstractions.ShellState;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

namespace Quaviren.Supervisor;

/// <summary>
/// The supervisor's composition root. The process-wide ambient registrations come first, deliberately:
/// <see cref="WindowRegistry"/> takes the window system at construction, so the window system must be
/// installed before the container builds.
/// </summary>
internal static class SupervisorBootstrapper
{
    internal static BootstrappedSupervisor Bootstrap(IReadOnlyList<string> arguments)
    {
        var registrar = new SupervisorComponentRegistrar();
        var windowSystem = registrar.CreateWindowSystem();
        // The returned handle is kept and handed to BootstrappedSupervisor, whose Dispose undoes
        // the install.
        var installedWindowSystem = IWindowSystem.InstallForProcess(windowSystem);

        var eventBus = new EventBus();
        var installedEventBus = EventBus.InstallForProcess(eventBus);

        // The non-managed windows are constructed first so the window registry can hold them.
        var nonManagedQuavirenWindows = new NonManagedQuavirenWindows();
        var installedNonManagedQuavirenWindows = NonManagedQuavirenWindows.InstallForProcess(nonManagedQuavirenWindows);
        var applicationViewReader = new ApplicationViewReader(registrar.CreateApplicationViews());
        var desktopAffinitySweeps = new DesktopAffinitySweep(applicationViewReader);
        // The registry is built by hand rather than by the container, because it has to exist and
        // be installed before the container is built.
        var windowRegistry = new WindowRegistry(nonManagedQuavirenWindows, windowSystem, desktopAffinitySweeps);
        var installedWindowRegistry = WindowRegistry.InstallForProcess(windowRegistry);

        // The builder takes the registrar before any registration is made, so every Register call
        // below must come before Build.
        var containerBuilder = new MicrosoftContainerBuilder(registrar);
        registrar.RegisterApartmentThread();
        registrar.RegisterVirtualDesktopCapabilities();
        registrar.RegisterWindowsShellComponents();

        // Instance registrations give the container the very objects already installed
        // process-wide, so anything resolved from it shares them with the ambient installs.
        registrar.Register(
            // The same window system the WindowRegistry was given.
            Singleton.For<IWindowSystem>().Instance(windowSystem),
            Singleton.For<EventBus>().Instance(eventBus),
            Singleton.For<NonManagedQuavirenWindows>().Instance(nonManagedQuavirenWindows),
            Singleton.For<WindowRegistry>().Instance(windowRegistry),
            Singleton.For<WorkerRequestSender>().CreatedBy(() => new WorkerRequestSender()),
            Singleton.For<HotkeyInterceptionSuspension>().CreatedBy(() => new HotkeyInterceptionSuspension()),
            Singleton.For<SingleApplicationInstanceManager>().CreatedBy(() => new SingleApplicationInstanceManager()),
            Singleton.For<Supervision.Supervisor>().CreatedBy(
                (IApartmentThread apartmentThread, IVirtualDesktops desktops, IMachineBackgroundSystem machineBackground,
                    IDisplays displays, IForegroundFullScreenExperience foregroundFullScreenExperience, INotifyIconSettings notifyIconSettings,
                    WorkerRequestSender workerRequests, HotkeyInterceptionSuspension hotkeyInterceptionSuspension,
                    EventBus bus) => new Supervision.Supervisor(
                        arguments, apartmentThread, desktops, machineBackground, displays,
                        foregroundFullScreenExperience, notifyIconSettings, workerRequests, hotkeyInterceptionSuspension, bus)));

        var container = containerBuilder.Build();

        // IDisplays resolved once on the bootstrap thread and installed for the whole process.
        var installedDisplays = IDisplays.InstallForProcess(container.Resolve<IDisplays>());
        // Resolving the Supervisor here runs its factory, so any failure in its dependencies shows
        // up during bootstrap.
        var supervisor = container.Resolve<Supervision.Supervisor>();

        // The supervisor is resolved first so that its superseded callback exists before the
        // single-instance manager can call it.
        container.Resolve<SingleApplicationInstanceManager>().TakeOver(supervisor.OnSupersededByNewerSupervisor);

        return new BootstrappedSupervisor(container, supervisor, installedEventBus, installedWindowRegistry, installedNonManagedQuavirenWindows, installedDisplays, installedWindowSystem);
    }

    /// <summary>
    /// Owns the container together with the five install handles, so the caller disposes all of
    /// them through a single object.
    /// </summary>
    internal sealed class BootstrappedSupervisor(
        IDependencyInjectionContainer container,
        Supervision.Supervisor supervisor,
        IDisposable installedEventBus,
        IDisposable installedWindowRegistry,
        IDisposable installedNonManagedQuavirenWindows,
        IDisposable installedDisplays,
        IDisposable installedWindowSystem) : IDisposable
    {
        public Supervision.Supervisor Supervisor { get; } = supervisor;
        public void Dispose()
        {

            // The container goes first, while the ambient installs its components may still reach
            // are in place; the window system, installed first, is released last.
            container.Dispose();
            installedWindowRegistry.Dispose();
            installedNonManagedQuavirenWindows.Dispose();
            installedEventBus.Dispose();
            installedDisplays.Dispose();
            installedWindowSystem.Dispose();
        }
    }
}

internal sealed class SupervisorComponentRegistrar : QuavirenProcessComponentRegistrar
{
    /// <summary>
    /// Returns a newly constructed registrar instead of this instance.
    /// </summary>
    public override IComponentRegistrar Clone() => new SupervisorComponentRegistrar();
}
