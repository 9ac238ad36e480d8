using Compze.DependencyInjection;
using Compze.DependencyInjection.Abstractions;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Diagnostics;
using Quaviren.Events;
using Quaviren.Foundation;
using Quaviren.Foundation.Appearance;
using Quaviren.Geometry;
using Quaviren.Input.Hotkeys;
using Quaviren.Settings;
using Quaviren.Shell;
using Quaviren.Tests.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.ApplicationViews;
using Quaviren.WindowsSubstrate.Abstractions.Displays;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.Input.Injection;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.NotificationArea;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.RemoteDesktop;
using Quaviren.WindowsSubstrate.Abstractions.Settings;
using Quaviren.WindowsSubstrate.Abstractions.ShellState;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;
using Quaviren.WindowsSubstrate.ApplicationViews;
using Quaviren.WindowsSubstrate.Displays;
using Quaviren.WindowsSubstrate.Input;
using Quaviren.WindowsSubstrate.NotificationArea;
using Quaviren.WindowsSubstrate.OwnedWindows;
using Quaviren.WindowsSubstrate.Settings;
using Quaviren.WindowsSubstrate.ShellState;
using Quaviren.WindowsSubstrate.VirtualDesktops;
using Quaviren.WindowsSubstrate.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;
using Vanara.PInvoke;
using Vanara.Windows.Host;
using static Vanara.PInvoke.Shell32;

namespace Quaviren.Tests.Worker;

/// <summary>
/// The worker's start: the UI-access gate in front of it, and the composition its bootstrapper builds behind it.
/// </summary>
public sealed class WorkerStartTests
{
    [Fact]
    public void The_registrar_builds_the_container_and_resolves_the_application_root_over_the_stand_in_desktop()
    {
        using var userData = new UserDataFolder();
        ApplicationBootstrapper.BootstrappedApplication application = null!;
        HeadlessUi.Run(() =>
        {
            // Built, looked at and taken down in one go on the UI thread, before the shell's
            // background prewarm gets its turn.
            application = ApplicationBootstrapper.Bootstrap(new StandInWorkerRegistrar());
            try
            {
                Assert.IsType<AppShell>(application.Resolve<IApplicationRoot>());
                // The process-wide doors hand out the container's own instances.
                Assert.Same(application.Resolve<WindowRegistry>(), WindowRegistry.Current);
                Assert.Same(application.Resolve<EventBus>(), EventBus.Current);
                Assert.Same(application.Resolve<VirtualScreen>(), VirtualScreen.Current);
                // The grid reads the stand-in's desktops in the configured shape.
                var grid = application.Resolve<DesktopGrid>();
                var settings = application.Resolve<AppSettings>();
                Assert.Equal(new GridShape(settings.Rows, settings.Columns), grid.Shape);
                Assert.Equal(DesktopHost.Current.VirtualDesktops.Count, grid.Desktops.Count);
                Assert.Single(grid.Desktops, it => it.IsCurrent);
            }
            finally
            {
                ApplicationBootstrapper.ShutDownApartmentCluster(application.Resolve<DesktopGrid>(), application.Resolve<ForegroundSeizer>());
                application.DisposeGraph();
            }
        });
        // What the teardown queued for the UI thread has run (the shell's background prewarm among it,
        // finding the shell shut down) while the process-wide installs were still there.
        HeadlessUi.Run(application.UninstallDoors);

        Assert.Throws<InvalidOperationException>(() => WindowRegistry.Current);
    }

    [Fact]
    public void Refused_UI_access_starts_nothing_and_ends_with_the_notice_and_the_exit_code_that_stops_relaunching()
    {
        var logs = Logging.LogDirectoryFor(Environment.ProcessPath!);
        var workerLogsBefore = WorkerLogs(logs);
        var notices = new StringWriter();
        var standardError = Console.Error;
        DesktopHost.Current.UiAccess = false;
        Console.SetError(notices);
        int exitCode;
        try
        {
            exitCode = Quaviren.Worker.Program.Main([]);
        }
        finally
        {
            Console.SetError(standardError);
            DesktopHost.Current.UiAccess = true;
        }

        Assert.Equal(WorkerExitCode.QuitForGood, exitCode);
        Assert.Contains("message box \"Quaviren\" [OK]: Quaviren can't start its desktop features", notices.ToString());
        // Nothing behind the gate ran: no consent or session was installed and the worker never logged.
        Assert.Throws<InvalidOperationException>(() => ErrorReportingConsent.Current);
        Assert.Throws<InvalidOperationException>(() => IRemoteDesktopSession.Current);
        Assert.Equal(workerLogsBefore, WorkerLogs(logs));
    }

    private static string[] WorkerLogs(string directory) =>
        Directory.Exists(directory) ? Directory.GetFiles(directory, "worker-*.log") : [];

    /// <summary>
    /// The worker's own registrations over the stand-in desktop. Two of the process's Windows services reach what this
    /// host has not got, and are read from the stand-in desktop instead: the immersive shell's view collection (COM) and
    /// the background mode Windows keeps in its registry. A third, the snap-suggestions setting, is kept in memory. Every
    /// other service is the one the process registrar names.
    /// </summary>
    internal class StandInWorkerRegistrar : QuavirenComponentRegistrar
    {
        public override IComponentRegistrar Clone() => new StandInWorkerRegistrar();

        public override IApplicationViews CreateApplicationViews() => new Quaviren.Tests.Core.StandInApplicationViews();

        public override void RegisterWindowsShellComponents() => RegisterShellComponents(this);

        /// <summary>The process registrar's shell services, with the stand-ins above for what this host has not got.</summary>
        public static void RegisterShellComponents(ComponentRegistrar registrar) => registrar.Register(
            Singleton.For<VirtualScreen>().CreatedBy(OsVirtualScreenReading.Take),
            Singleton.For<IVirtualDesktops>()
                .CreatedBy((Quaviren.Foundation.COM.IApartmentThread apartmentThread, VirtualDesktopCapabilities capabilities, EventBus eventBus) =>
                    new SlionsVirtualDesktops(apartmentThread, capabilities, eventBus)),
            Singleton.For<IMachineBackgroundSystem>().CreatedBy(() => new StandInMachineBackground()),
            Singleton.For<ISnapSuggestionsSetting>().CreatedBy(() => new StandInSnapSuggestions()),
            Singleton.For<IShowShadowsUnderWindowsSetting>().CreatedBy(() => new Win32ShowShadowsUnderWindowsSetting()),
            Singleton.For<IDisplays>().CreatedBy((EventBus eventBus) => new Win32Displays(eventBus)),
            Singleton.For<IForegroundFullScreenExperience>().CreatedBy(() => new Shell32ForegroundFullScreenExperience()),
            Singleton.For<INotifyIconSettings>().CreatedBy(() => new RegistryNotifyIconSettings()),
            Singleton.For<IOwnedWindowFabric>().CreatedBy(() => new Win32OwnedWindowFabric()),
            Singleton.For<IWallpaperDisplayTakeover>().CreatedBy(() => new WindowsWallpaperHijacker()),
            Singleton.For<ILowLevelInputHooks>().CreatedBy(() => new SetWindowsHookExInputHooks()),
            Singleton.For<IInputState>().CreatedBy(() => new Win32InputState()),
            Singleton.For<IInputInjector>().CreatedBy(() => new InputInjector()));
    }

    /// <summary>
    /// Windows' "suggest what I can snap next to it" setting, kept in memory: the product reads it from the registry and
    /// changes it through the Settings app's own handler (combase), neither of which this host has. On, as Windows ships it.
    /// </summary>
    internal sealed class StandInSnapSuggestions : ISnapSuggestionsSetting
    {
        public bool IsOn { get; private set; } = true;

        public void SetIsOn(bool on) => IsOn = on;
    }

    /// <summary>The stand-in shell's wallpaper settings, shown in picture mode (the mode Windows keeps in its registry).</summary>
    internal sealed class StandInMachineBackground : IMachineBackgroundSystem
    {
        private static readonly IDesktopWallpaper Shell = new DesktopWallpaper();

        MachineWallpaper IMachineBackgroundSystem.ReadMachineWallpaper() => Read();

        public static MachineWallpaper Read()
        {
            var colour = Shell.GetBackgroundColor();
            Shell.GetWallpaper(null, out var picture);
            return new MachineWallpaper(new MachineBackground(BackgroundMode.Picture, WallpaperFit.Fill, new Colour(colour.R, colour.G, colour.B)), picture);
        }

        public void EnterPictureMode(string picturePath) => throw new NotSupportedException();

        public void EnterSolidColourMode(Colour colour) => throw new NotSupportedException();

        public void SetFit(WallpaperFit fit) => throw new NotSupportedException();

        public void Dispose()
        {
        }
    }
}
