using Compze.DependencyInjection;
using Compze.DependencyInjection.Abstractions;
using Quaviren.Composition.Mirrors.HostWindows;
using Quaviren.Composition.Mirrors.Windows;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Dev;
using Quaviren.Foundation.Appearance;
using Quaviren.Foundation.COM;
using Quaviren.Settings;
using Quaviren.Settings.Desktops;
using Quaviren.Tests.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.RemoteDesktop;
using Quaviren.WindowsSubstrate.RemoteDesktop;
using Quaviren.WindowsShellFacade.WindowHandles;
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
using Quaviren.WindowsSubstrate.NotificationArea;
using Quaviren.WindowsSubstrate.OwnedWindows;
using Quaviren.WindowsSubstrate.Settings;
using Quaviren.WindowsSubstrate.ShellState;
using Quaviren.WindowsSubstrate.VirtualDesktops;
using Quaviren.WindowsSubstrate.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;
using Quaviren.WindowsSubstrate.WindowSystem;
using Vanara.PInvoke;
using Vanara.Windows.Host;
using Vortice.DirectComposition;
using Vortice.InMemory;
using VorticeEX.DirectCompositionEX;
using static Vanara.PInvoke.Shell32;

namespace Quaviren.Tests.Wallpapers;

/// <summary>
/// The worker as its bootstrapper composes it, on the headless UI thread over the stand-in desktop, on a grid of
/// <c>desktops</c> desktops in one row the supervisor imposed before starting it (the first current), with the user's
/// settings and desktop configuration in a fresh profile. Only the Windows-only seams this host lacks are replaced (see
/// <see cref="StandInSeams"/>). Taken down again, with what it added to the stand-in, on disposal.
/// </summary>
internal sealed class WorkerOverStandIns : IDisposable
{
    private readonly UserDataFolder _userData;
    private readonly bool _ownsUserData;
    private readonly List<Guid> _createdDesktops = [];
    private readonly IDisposable _remoteDesktopSession;
    private readonly ApplicationBootstrapper.BootstrappedApplication _application;

    /// <param name="userData">The profile, when it outlives this run (a later run finds what this one left); otherwise a fresh one.</param>
    /// <param name="configure">What the user set up before the start: settings and the desktops' own configuration.</param>
    public WorkerOverStandIns(int desktops, UserDataFolder? userData = null, Action<AppSettings, DesktopGridConfiguration>? configure = null,
        Func<QuavirenComponentRegistrar>? registrar = null)
    {
        _ownsUserData = userData is null;
        _userData = userData ?? new UserDataFolder();
        var settings = new AppSettings { Rows = 1, Columns = desktops, ControlWindowsWithAltWinMouse = false };
        configure?.Invoke(settings, DesktopGridConfiguration.Load());
        SettingsStore.Save(settings);
        while (Host.VirtualDesktops.Count < desktops) _createdDesktops.Add(Host.CreateVirtualDesktop());
        Host.SwitchVirtualDesktop(DesktopId(1));
        _remoteDesktopSession = IRemoteDesktopSession.InstallForProcess(new Win32RemoteDesktopSession());
        _application = HeadlessUi.Run(() => ApplicationBootstrapper.Bootstrap(registrar?.Invoke() ?? new Registrar()));
    }

    public static DesktopHost Host => DesktopHost.Current;

    public static Guid DesktopId(int desktop) => Host.VirtualDesktops[desktop - 1].Id;

    public T Resolve<T>() where T : class => _application.Resolve<T>();

    /// <summary>Runs <paramref name="work"/> on the worker's UI thread.</summary>
    public static T OnUi<T>(Func<T> work) => HeadlessUi.Run(work);

    public void Dispose()
    {
        HeadlessUi.Run(() =>
        {
            ApplicationBootstrapper.ShutDownApartmentCluster(_application.Resolve<DesktopGrid>(), _application.Resolve<ForegroundSeizer>());
            _application.DisposeGraph();
        });
        // What the teardown queued for the UI thread runs while the process-wide installs are still there.
        HeadlessUi.Run(_application.UninstallDoors);
        _remoteDesktopSession.Dispose();
        var first = DesktopId(1);
        Host.SwitchVirtualDesktop(first);
        foreach (var desktop in _createdDesktops) Host.RemoveVirtualDesktop(desktop, first);
        if (_ownsUserData) _userData.Dispose();
    }

    /// <summary>The worker's own registrations, with the seams of <see cref="StandInSeams"/>.</summary>
    private sealed class Registrar : QuavirenComponentRegistrar
    {
        public override IComponentRegistrar Clone() => new Registrar();
        public override IWindowSystem CreateWindowSystem() => StandInSeams.WindowSystem();
        public override IApplicationViews CreateApplicationViews() => new Quaviren.Tests.Core.StandInApplicationViews();
        public override void RegisterWindowsShellComponents() => StandInSeams.RegisterShellComponents(this);
        public override QuavirenComponentRegistrar RegisterWindowMirrorVisualFactory() => StandInSeams.RegisterWindowMirrorVisualFactory(this);
    }

    /// <summary>The dev harness's registrations (<c>--harness</c> and its switches), with the same seams.</summary>
    internal sealed class HarnessRegistrar : DevHarnessComponentRegistrar
    {
        private readonly DevHarnessOptions _options;

        public HarnessRegistrar(DevHarnessOptions options) : base(options) => _options = options;

        public override IComponentRegistrar Clone() => new HarnessRegistrar(_options);
        public override IWindowSystem CreateWindowSystem() => StandInSeams.WindowSystem();
        public override IApplicationViews CreateApplicationViews() => new Quaviren.Tests.Core.StandInApplicationViews();
        public override void RegisterWindowsShellComponents() => StandInSeams.RegisterShellComponents(this);
        public override QuavirenComponentRegistrar RegisterWindowMirrorVisualFactory() => StandInSeams.RegisterWindowMirrorVisualFactory(this);
    }
}

/// <summary>
/// Where the worker reaches what this host has not got, and what stands in for it here; every other service is the
/// one the process registrar names:
/// 1. the background mode Windows keeps in its registry (ShellComMachineBackgroundSystem): read off the stand-in shell's
///    wallpaper settings in picture mode;
/// 2. the immersive shell's view collection (COM): every window the stand-in places on a virtual desktop, in z-order;
/// 3. user32's undocumented live-preview exclusion (a mirror host window's): left undone;
/// 4. the DWM's undocumented shared-thumbnail visuals: an empty visual per mirrored window, remembered with the window
///    and the part of it that it would show (<see cref="MirrorVisuals"/>).
/// The shell services themselves are those of <see cref="Quaviren.Tests.Worker.WorkerStartTests.StandInWorkerRegistrar"/>.
/// </summary>
internal static class StandInSeams
{
    public static IWindowSystem WindowSystem() => Quaviren.Tests.Switching.SwitchingWorker.LivePreviewExclusionSkipped.Over(new Win32WindowSystem());

    public static void RegisterShellComponents(ComponentRegistrar registrar) =>
        Quaviren.Tests.Worker.WorkerStartTests.StandInWorkerRegistrar.RegisterShellComponents(registrar);

    public static QuavirenComponentRegistrar RegisterWindowMirrorVisualFactory(QuavirenComponentRegistrar registrar)
    {
        registrar.Register(Singleton.For<IWindowMirrorVisualFactory>().CreatedBy((CompositionDevice device) => new MirrorVisuals(device)));
        return registrar;
    }
}

/// <summary>
/// The mirror visual of each mirrored window or screen region, as the DWM's shared visuals would give them: here an
/// empty visual on the worker's device, remembered with the window it mirrors and the rectangle it shows.
/// </summary>
internal sealed class MirrorVisuals(CompositionDevice device) : IWindowMirrorVisualFactory
{
    private static readonly Dictionary<nint, (WindowHandle Source, ScreenRect Shows)> Made = [];

    /// <summary>The window a mirror visual (by its pointer) mirrors, and the screen rectangle it shows.</summary>
    public static (WindowHandle Source, ScreenRect Shows)? Of(nint visual)
    {
        lock (Made) return Made.TryGetValue(visual, out var made) ? made : null;
    }

    public IWindowMirrorVisual OfVisibleFrame(MirrorHostWindow host, WindowHandle source, ScreenRect bounds, ScreenRect frame) => Make(source, frame);

    public IWindowMirrorVisual OfScreenRegion(MirrorHostWindow host, WindowHandle source, ScreenRect readFrom) => Make(source, readFrom);

    private IWindowMirrorVisual Make(WindowHandle source, ScreenRect shows)
    {
        var visual = device.CreateVisual();
        lock (Made) Made[visual.NativePointer] = (source, shows);
        return new MirrorVisual(visual);
    }

    private sealed class MirrorVisual(IDCompositionVisual visual) : IWindowMirrorVisual
    {
        public IDCompositionVisual Visual { get; } = visual;
        public void Dispose() => Visual.Dispose();
    }
}

/// <summary>
/// A visual of the worker's composition device shown on a window of the test's own, as a preview or a glide shows a
/// mirror's layers, so what it composes can be read back from the renderer stand-in; it leaves that window on disposal.
/// </summary>
internal sealed class ShownOnTestWindow : IDisposable
{
    private readonly IDCompositionVisual _visual;
    private readonly IDCompositionVisual _root;
    private readonly Quaviren.Composition.DeviceAdapters.IVisualTreeWindowBinding _binding;
    private readonly Quaviren.Core.Windows.Owned.MessageReceivingWindow _window;

    /// <summary>Call on the worker's UI thread.</summary>
    public ShownOnTestWindow(CompositionDevice device, IDCompositionVisual visual)
    {
        _visual = visual;
        _window = new Quaviren.Tests.Core.TestMessageWindowClass().CreateAt(0, 0, 1, 1);
        _root = device.CreateVisual();
        _root.AddVisual(visual, insertAbove: true, referenceVisual: null);
        _binding = Quaviren.Composition.DeviceAdapters.IVisualTreeWindowBinder.Current.BindVisualTreeInto(new Host(_window.Handle.IntPointer), _root);
        device.Commit();
    }

    /// <summary>The visual as last committed, or null before that.</summary>
    public ComposedVisual? Composed => ComposedScreen.Targets.FirstOrDefault(it => it.Hwnd == _window.Handle.IntPointer)?.Root?.Children.SingleOrDefault();

    public void Dispose()
    {
        _root.RemoveVisual(_visual);
        _binding.Dispose();
        _root.Dispose();
        _window.Dispose();
    }

    private sealed record Host(nint IntPointer) : Quaviren.Composition.DeviceAdapters.ICompositionHost;
}
