/*
 * Registers Windows-backed implementations of the shell abstractions as singletons in the
 * dependency container, and offers factory methods for a window system and application views that
 * it does not register. The registrations take their dependencies as factory parameters. The
 * virtual desktops implementation needs an apartment thread, virtual desktop capabilities and an
 * event bus. RegisterApartmentThread and RegisterVirtualDesktopCapabilities on this class register
 * the first two, but nothing in this class registers the event bus.
 */
namespace Quaviren.Bootstrapping
{
    using Compze.DependencyInjection;
    using Quaviren.Events;
    using Quaviren.Foundation.COM;
    using Quaviren.WindowsSubstrate.Abstractions.ApplicationViews;
    using Quaviren.WindowsSubstrate.Abstractions.Displays;
    using Quaviren.WindowsSubstrate.Abstractions.Input;
    using Quaviren.WindowsSubstrate.Abstractions.Input.Injection;
    using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
    using Quaviren.WindowsSubstrate.Abstractions.NotificationArea;
    using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
    using Quaviren.WindowsSubstrate.Abstractions.Settings;
    using Quaviren.WindowsSubstrate.Abstractions.ShellState;
    using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
    using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
    using Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;
    using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
    using Quaviren.WindowsSubstrate.ApplicationViews;
    using Quaviren.WindowsSubstrate.Displays;
    using Quaviren.WindowsSubstrate.Input;
    using Quaviren.WindowsSubstrate.MachineBackgrounds;
    using Quaviren.WindowsSubstrate.NotificationArea;
    using Quaviren.WindowsSubstrate.OwnedWindows;
    using Quaviren.WindowsSubstrate.Settings;
    using Quaviren.WindowsSubstrate.ShellState;
    using Quaviren.WindowsSubstrate.VirtualDesktops;
    using Quaviren.WindowsSubstrate.VirtualScreenSpace;
    using Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;
    using Quaviren.WindowsSubstrate.WindowSystem;

    /// <summary>
    /// Abstract, so a concrete registrar derives from it; its virtual members let a derived
    /// registrar swap the Win32 and shell implementations for others.
    /// </summary>
    public abstract class QuavirenProcessComponentRegistrar : ComponentRegistrar
    {
        /// <summary>
        /// Each entry binds one abstraction to one singleton. The virtual desktops, machine
        /// backgrounds and displays factories receive the EventBus as an argument, so that bus must
        /// be resolvable by the container.
        /// </summary>
        public virtual void RegisterWindowsShellComponents()
        {
            // VirtualScreen is built by the OsVirtualScreenReading.Take method group rather than
            // by a constructor call, so its value comes from reading the operating system's screen
            // layout.
            this.Register(
                Singleton.For<VirtualScreen>().CreatedBy(OsVirtualScreenReading.Take),
                Singleton.For<IVirtualDesktops>()
                    .CreatedBy(
                        (IApartmentThread apartmentThread, VirtualDesktopCapabilities capabilities, EventBus eventBus) =>
                            new SlionsVirtualDesktops(apartmentThread, capabilities, eventBus)),
                Singleton.For<IMachineBackgroundSystem>().CreatedBy((EventBus eventBus) => new ShellComMachineBackgroundSystem(eventBus)),
                Singleton.For<ISnapSuggestionsSetting>()
                    .CreatedBy(() => new SettingsHandlerSnapSuggestionsSetting()),
                Singleton.For<IShowShadowsUnderWindowsSetting>()
                    .CreatedBy(() => new Win32ShowShadowsUnderWindowsSetting()),
                Singleton.For<IDisplays>().CreatedBy((EventBus eventBus) => new Win32Displays(eventBus)),
                Singleton.For<IForegroundFullScreenExperience>()
                    .CreatedBy(() => new Shell32ForegroundFullScreenExperience()),
                Singleton.For<INotifyIconSettings>().CreatedBy(() => new RegistryNotifyIconSettings()),
                Singleton.For<IOwnedWindowFabric>().CreatedBy(() => new Win32OwnedWindowFabric()),
                Singleton.For<IWallpaperDisplayTakeover>().CreatedBy(() => new WindowsWallpaperHijacker()),
                Singleton.For<ILowLevelInputHooks>().CreatedBy(() => new SetWindowsHookExInputHooks()),
                Singleton.For<IInputState>().CreatedBy(() => new Win32InputState()),
                Singleton.For<IInputInjector>().CreatedBy(() => new InputInjector()));
        }

        /// <summary>
        /// Each call builds a new instance; it is not registered as a singleton here.
        /// </summary>
        public virtual IWindowSystem CreateWindowSystem() => new Win32WindowSystem();

        /// <summary>
        /// Like CreateWindowSystem, each call returns a new unregistered instance.
        /// </summary>
        public virtual IApplicationViews CreateApplicationViews() => new ShellComApplicationViews();

        /// <summary>
        /// Not virtual, unlike the shell registrations; the apartment thread registered here is a
        /// factory argument for the virtual desktops singleton.
        /// </summary>
        public void RegisterApartmentThread()
        {
            this.Register(Singleton.For<IApartmentThread>().CreatedBy(() => new StaApartmentThread()));
        }

        /// <summary>
        /// Capabilities come from VirtualDesktopCapabilities.ForThisMachine, so they describe the
        /// running machine; the virtual desktops singleton receives them as an argument.
        /// </summary>
        public void RegisterVirtualDesktopCapabilities()
        {
            this.Register(Singleton.For<VirtualDesktopCapabilities>()
                .CreatedBy(VirtualDesktopCapabilities.ForThisMachine));
        }
    }
}
