using Compze.DependencyInjection;
using Compze.DependencyInjection.Abstractions;
using Compze.DependencyInjection.Microsoft;
using Quaviren.Bootstrapping;
using Quaviren.Events;
using Quaviren.Foundation.COM;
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
using Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;
using Quaviren.WindowsSubstrate.WindowSystem;

namespace Quaviren.Tests.WindowsSubstrate;

public class ProcessRegistrarTests
{
    /// <summary>A process registrar that adds nothing to the registrations of its base.</summary>
    private sealed class ProcessRegistrar : QuavirenProcessComponentRegistrar
    {
        public override IComponentRegistrar Clone() => new ProcessRegistrar();
    }

    [Fact]
    public void The_container_resolves_every_service_the_registrar_registers_to_its_Windows_implementation()
    {
        var registrar = new ProcessRegistrar();
        registrar.RegisterApartmentThread();
        registrar.RegisterVirtualDesktopCapabilities();
        registrar.RegisterWindowsShellComponents();
        // The process supplies the bus its services publish on.
        registrar.Register(Singleton.For<EventBus>().Instance(new EventBus()));

        using var container = new MicrosoftContainerBuilder(registrar).Build();

        Assert.IsType<StaApartmentThread>(container.Resolve<IApartmentThread>());
        Assert.Equal(VirtualDesktopCapabilities.ForThisMachine().IsSupported, container.Resolve<VirtualDesktopCapabilities>().IsSupported);
        Assert.NotEmpty(container.Resolve<VirtualScreen>().Monitors);
        Assert.IsType<SlionsVirtualDesktops>(container.Resolve<IVirtualDesktops>());
        Assert.IsType<ShellComMachineBackgroundSystem>(container.Resolve<IMachineBackgroundSystem>());
        Assert.IsType<SettingsHandlerSnapSuggestionsSetting>(container.Resolve<ISnapSuggestionsSetting>());
        Assert.IsType<Win32ShowShadowsUnderWindowsSetting>(container.Resolve<IShowShadowsUnderWindowsSetting>());
        Assert.IsType<Win32Displays>(container.Resolve<IDisplays>());
        Assert.IsType<Shell32ForegroundFullScreenExperience>(container.Resolve<IForegroundFullScreenExperience>());
        Assert.IsType<RegistryNotifyIconSettings>(container.Resolve<INotifyIconSettings>());
        Assert.IsType<Win32OwnedWindowFabric>(container.Resolve<IOwnedWindowFabric>());
        Assert.IsType<WindowsWallpaperHijacker>(container.Resolve<IWallpaperDisplayTakeover>());
        Assert.IsType<SetWindowsHookExInputHooks>(container.Resolve<ILowLevelInputHooks>());
        Assert.IsType<Win32InputState>(container.Resolve<IInputState>());
        Assert.IsType<InputInjector>(container.Resolve<IInputInjector>());
    }

    [Fact]
    public void The_window_system_and_the_application_views_are_made_anew_for_each_caller_and_registered_nowhere()
    {
        using var apartment = new StaApartmentThread();
        var registrar = new ProcessRegistrar();
        registrar.RegisterWindowsShellComponents();
        registrar.Register(
            Singleton.For<EventBus>().Instance(new EventBus()),
            Singleton.For<IApartmentThread>().Instance(apartment),
            Singleton.For<VirtualDesktopCapabilities>().Instance(new VirtualDesktopCapabilities(22631)));

        Assert.IsType<Win32WindowSystem>(registrar.CreateWindowSystem());
        Assert.NotSame(registrar.CreateWindowSystem(), registrar.CreateWindowSystem());
        Assert.IsType<ShellComApplicationViews>(registrar.CreateApplicationViews());
        Assert.NotSame(registrar.CreateApplicationViews(), registrar.CreateApplicationViews());
        using var container = new MicrosoftContainerBuilder(registrar).Build();
        Assert.Throws<InvalidOperationException>(() => container.Resolve<IWindowSystem>());
    }
}
