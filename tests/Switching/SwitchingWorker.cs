using System.Reflection;
using System.Runtime.ExceptionServices;
using Avalonia.Threading;
using Compze.DependencyInjection;
using Compze.DependencyInjection.Abstractions;
using Quaviren.Composition.Mirrors.HostWindows;
using Quaviren.Composition.Mirrors.Windows;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Settings;
using Quaviren.Telemetry.Analytics;
using Quaviren.Telemetry.Analytics.Events;
using Quaviren.Tests.Supervisor;
using Quaviren.Tests.Worker;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.RemoteDesktop;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Quaviren.WindowsSubstrate.RemoteDesktop;
using Quaviren.WindowsSubstrate.WindowSystem;
using Vanara.PInvoke;
using Vanara.Windows.Host;
using Vortice.DirectComposition;
using Vortice.InMemory;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Tests.Switching;

/// <summary>
/// The worker as its bootstrapper composes it over the stand-in desktop, on the 2×2 grid the supervisor imposed before
/// starting it, with the user's settings saved in a fresh profile. The user types chords on the stand-in keyboard and
/// the results are read back from the stand-in desktop and the renderer stand-in. Four seams reach what this host has
/// not got and are replaced here (see <see cref="StandInWorkerRegistrar"/>); everything else is the worker's own.
/// </summary>
internal sealed class SwitchingWorker : IDisposable
{
    public const int Ctrl = 0xA2, Shift = 0xA0, Win = 0x5B, Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28;

    private readonly UserDataFolder _userData = new();
    private readonly List<Guid> _createdDesktops = [];
    private readonly List<HWND> _openedWindows = [];
    private readonly IDisposable _remoteDesktopSession;
    private readonly ApplicationBootstrapper.BootstrappedApplication _application;
    private readonly IDisposable _analytics;
    private readonly List<IAnalyticsEvent> _published = [];

    public SwitchingWorker(Action<AppSettings> configure)
    {
        var settings = new AppSettings { Rows = 2, Columns = 2 };
        configure(settings);
        SettingsStore.Save(settings);
        ImposeGridOfFour();
        _remoteDesktopSession = IRemoteDesktopSession.InstallForProcess(new Win32RemoteDesktopSession());
        _application = HeadlessUi.Run(() => ApplicationBootstrapper.Bootstrap(new StandInWorkerRegistrar()));
        _analytics = Resolve<AnalyticsEventBus>().Subscribe().For<IAnalyticsEvent>(it => { lock (_published) _published.Add(it); });
        // The shell warms the mirrors, the overlays and the pan once the UI is idle.
        Idle(TimeSpan.FromMilliseconds(50));
    }

    public static DesktopHost Host => DesktopHost.Current;

    public T Resolve<T>() where T : class => _application.Resolve<T>();

    /// <summary>Which desktop of the grid (1 to 4) the stand-in shows.</summary>
    public static int CurrentDesktop => Host.VirtualDesktops.Select(it => it.Id).ToList().IndexOf(Host.CurrentVirtualDesktop) + 1;

    public static Guid DesktopId(int desktop) => Host.VirtualDesktops[desktop - 1].Id;

    public IReadOnlyList<IAnalyticsEvent> Published
    {
        get { lock (_published) return [.. _published]; }
    }

    /// <summary>The user presses the modifiers and the key, then lets go of them all.</summary>
    public static void Type(int key, params int[] modifiers)
    {
        foreach (var modifier in modifiers) Host.KeyDown(modifier);
        Host.KeyDown(key);
        Host.KeyUp(key);
        foreach (var modifier in modifiers.Reverse()) Host.KeyUp(modifier);
    }

    /// <summary>
    /// Lets the worker's UI thread run its loop, its timers included, until <paramref name="condition"/> holds there;
    /// fails after 10 s.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!HeadlessUi.Run(() => RunLoopFor(TimeSpan.FromMilliseconds(20)) && condition()))
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting until {what}.");
    }

    /// <summary>Lets the worker's UI thread run its loop for <paramref name="time"/>.</summary>
    public static void Idle(TimeSpan time) => HeadlessUi.Run(() => RunLoopFor(time));

    private static bool RunLoopFor(TimeSpan time)
    {
        using var elapsed = new CancellationTokenSource(time);
        Dispatcher.UIThread.MainLoop(elapsed.Token);
        return true;
    }

    /// <summary>Another app opens a window on the current desktop (and activates it).</summary>
    public HWND OpenOtherAppWindow(string title)
    {
        var window = Host.OpenWindow(title, new RECT(200, 150, 1000, 750));
        _openedWindows.Add(window);
        // The worker learns of the window from its window events, a moment after it opens.
        WaitUntil(() => Resolve<WindowRegistry>().ManagedWindows().Any(it => it.Handle.Hwnd == window), $"the worker knows the window {title}");
        return window;
    }

    public static HostWindowInfo Info(HWND window) => Host.TopLevelWindows().Single(it => it.Handle == window);

    /// <summary>The glide's host: this process's screen-sized window, waiting a screen height above the screen between glides.</summary>
    public static HostWindowInfo SlideHost => Host.TopLevelWindows().Single(it =>
        it.ProcessId == Environment.ProcessId && it.ClassName == "Static" && it.Bounds is { Width: 1920, Height: 1080 });

    /// <summary>
    /// The root that slides the desktops' panels, as the renderer shows it on the glide's host: its offsets, animated
    /// while a glide plays.
    /// </summary>
    public static ComposedVisual SlidingRoot => ComposedScreen.TargetOn(SlideHost.Handle.DangerousGetHandle())!.Root!.Children[0];

    /// <summary>Whether a glide covers the screen now: its host is on screen and the sliding root is animated.</summary>
    public static bool Gliding => SlideHost.Bounds.top == 0 && (SlidingRoot.OffsetX.IsAnimated || SlidingRoot.OffsetY.IsAnimated);

    /// <summary>Whether the glide has landed on <paramref name="desktop"/>: its host is back above the screen, the root at rest.</summary>
    public static bool LandedOn(int desktop) =>
        CurrentDesktop == desktop && SlideHost.Bounds.top == -1080 && SlidingRoot is { OffsetX: { IsAnimated: false, Constant: 0 }, OffsetY.IsAnimated: false };

    /// <summary>The stand-in shows the supervisor's imposed grid: four desktops, the first current.</summary>
    private void ImposeGridOfFour()
    {
        Assert.True(Host.VirtualDesktops.Count <= 4, "The stand-in desktop already holds more desktops than the grid.");
        while (Host.VirtualDesktops.Count < 4) _createdDesktops.Add(Host.CreateVirtualDesktop());
        Host.SwitchVirtualDesktop(DesktopId(1));
    }

    public void Dispose()
    {
        _analytics.Dispose();
        HeadlessUi.Run(() =>
        {
            ApplicationBootstrapper.ShutDownApartmentCluster(_application.Resolve<DesktopGrid>(), _application.Resolve<ForegroundSeizer>());
            _application.DisposeGraph();
        });
        HeadlessUi.Run(_application.UninstallDoors);
        _remoteDesktopSession.Dispose();
        foreach (var window in _openedWindows) Host.CloseWindow(window);
        var first = DesktopId(1);
        Host.SwitchVirtualDesktop(first);
        foreach (var desktop in _createdDesktops) Host.RemoveVirtualDesktop(desktop, first);
        _userData.Dispose();
    }

    /// <summary>
    /// The worker's start test's registrations (the immersive shell's view collection and the background mode Windows
    /// keeps in its registry read from the stand-in desktop), and the two seams a glide's mirrors reach: excluding a
    /// window from live preview (an undocumented user32 export) is skipped, and a window mirror (an undocumented DWM
    /// shared visual) is a plain visual of the worker's composition device.
    /// </summary>
    private sealed class StandInWorkerRegistrar : WorkerStartTests.StandInWorkerRegistrar
    {
        public override IComponentRegistrar Clone() => new StandInWorkerRegistrar();

        public override IWindowSystem CreateWindowSystem() => LivePreviewExclusionSkipped.Over(new Win32WindowSystem());

        public override QuavirenComponentRegistrar RegisterWindowMirrorVisualFactory()
        {
            Register(Singleton.For<IWindowMirrorVisualFactory>().CreatedBy((CompositionDevice device) => new PlainVisualMirrors(device)));
            return this;
        }
    }

    /// <summary>The project's window system, but excluding a window from live preview does nothing.</summary>
    public class LivePreviewExclusionSkipped : DispatchProxy
    {
        private IWindowSystem _inner = null!;

        public static IWindowSystem Over(IWindowSystem inner)
        {
            var proxy = Create<IWindowSystem, LivePreviewExclusionSkipped>();
            ((LivePreviewExclusionSkipped)(object)proxy)._inner = inner;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod!.Name == nameof(IWindowSystemDwmAttributes.ExcludeFromLivePreview)) return null;
            try
            {
                return targetMethod.Invoke(_inner, args);
            }
            catch (TargetInvocationException exception) when (exception.InnerException is { } inner)
            {
                ExceptionDispatchInfo.Throw(inner);
                throw;
            }
        }
    }

    /// <summary>A window's mirror as a plain visual of the device: the shape of the scene, without the DWM's pixels.</summary>
    private sealed class PlainVisualMirrors(CompositionDevice device) : IWindowMirrorVisualFactory
    {
        public IWindowMirrorVisual OfVisibleFrame(MirrorHostWindow host, WindowHandle source, ScreenRect bounds, ScreenRect frame) => new Mirror(device.CreateVisual());

        public IWindowMirrorVisual OfScreenRegion(MirrorHostWindow host, WindowHandle source, ScreenRect readFrom) => new Mirror(device.CreateVisual());

        private sealed class Mirror(IDCompositionVisual visual) : IWindowMirrorVisual
        {
            public IDCompositionVisual Visual => visual;

            public void Dispose() => visual.Dispose();
        }
    }
}
