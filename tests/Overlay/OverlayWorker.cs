using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using Compze.DependencyInjection;
using Compze.DependencyInjection.Abstractions;
using Quaviren.Composition.Mirrors;
using Quaviren.Composition.Mirrors.HostWindows;
using Quaviren.Composition.Mirrors.Windows;
using Quaviren.Core.Windows.Owned;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Overlay;
using Quaviren.Settings;
using Quaviren.Settings.Desktops;
using Quaviren.Tests.Core;
using Quaviren.Tests.Supervisor;
using Quaviren.Tests.Switching;
using Quaviren.Tests.Worker;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.RemoteDesktop;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Quaviren.WindowsSubstrate.OwnedWindows;
using Quaviren.WindowsSubstrate.RemoteDesktop;
using Quaviren.WindowsSubstrate.WindowSystem;
using Vanara.PInvoke;
using Vanara.Windows.Host;
using Vortice.InMemory;
using VorticeEX.DirectCompositionEX;
using AvaloniaKey = Avalonia.Input.Key;

namespace Quaviren.Tests.Overlay;

/// <summary>
/// The worker as its bootstrapper composes it over the stand-in desktop, with the grid the supervisor imposed (one desktop
/// a cell, named as configured) and the user's settings saved in a fresh profile. The user types chords and moves and clicks the mouse on the
/// stand-in devices; the keys the open overlay window reads come through Avalonia's own (headless) input. Results are
/// read back from the stand-in desktop, the renderer stand-in and the overlay window. What is replaced is named in
/// <see cref="OverlayRegistrar"/>.
/// </summary>
internal sealed class OverlayWorker : IDisposable
{
    public const int Ctrl = 0xA2, Shift = 0xA0, Alt = 0xA4, Win = 0x5B, Space = 0x20, Left = 0x25, Right = 0x27;

    private readonly UserDataFolder _userData = new();
    private readonly List<Guid> _createdDesktops = [];
    private readonly List<HWND> _otherAppWindows = [];
    private readonly List<HWND> _dialogs = [];
    private readonly int? _addedMonitor;
    private readonly IDisposable _remoteDesktopSession;
    private readonly ApplicationBootstrapper.BootstrappedApplication _application;

    public OverlayWorker(int rows, int columns, RECT? secondMonitor = null, Action<AppSettings>? configure = null, params string[] names)
    {
        var settings = new AppSettings { Rows = rows, Columns = columns, ControlWindowsWithAltWinMouse = false };
        configure?.Invoke(settings);
        SettingsStore.Save(settings);
        new DesktopGridConfiguration().ReplaceAll([.. names.Select(name => new ConfiguredDesktop(name, Wallpaper: null))]);
        if (secondMonitor is { } bounds) _addedMonitor = Host.AddMonitor(bounds).Number;
        while (Host.VirtualDesktops.Count < rows * columns) _createdDesktops.Add(Host.CreateVirtualDesktop());
        Host.SwitchVirtualDesktop(DesktopId(1));
        _remoteDesktopSession = IRemoteDesktopSession.InstallForProcess(new Win32RemoteDesktopSession());
        _application = OnUi(() => ApplicationBootstrapper.Bootstrap(new OverlayRegistrar()));
        Settle();
    }

    public static DesktopHost Host => DesktopHost.Current;

    public T Resolve<T>() where T : class => _application.Resolve<T>();

    /// <summary>Which desktop of the grid (1 on) the stand-in shows.</summary>
    public static int CurrentDesktop => Host.VirtualDesktops.Select(it => it.Id).ToList().IndexOf(Host.CurrentVirtualDesktop) + 1;

    public static Guid DesktopId(int desktop) => Host.VirtualDesktops[desktop - 1].Id;

    /// <summary>The overlay window on screen, if one is.</summary>
    public static OverlayWindow? OpenOverlay => OnUi(() => OverlayOnScreen);

    /// <summary>The overlay window on screen, if one is (call on the UI thread).</summary>
    private static OverlayWindow? OverlayOnScreen => HeadlessUi.OpenWindows.OfType<OverlayWindow>().Distinct().SingleOrDefault();

    /// <summary>The open overlay's grid.</summary>
    public static OverlayGrid Grid => OpenOverlay?.Grid ?? throw new InvalidOperationException("No overlay grid is open.");

    /// <summary>What the renderer stand-in shows in the open overlay's grid host window: previews, then focus ring and search HUD.</summary>
    public ComposedVisual Scene => OnUi(() =>
        ComposedScreen.TargetOn(((NativelyHostedOverlayWindows)Resolve<IOverlayWindowFactory>()).HostOf(OverlayOnScreen!))?.Root)
        ?? throw new InvalidOperationException("The open overlay's grid has composed nothing.");

    /// <summary>The user presses the modifiers and the key on the stand-in keyboard, then lets go of them all.</summary>
    public static void Type(int key, params int[] modifiers)
    {
        foreach (var modifier in modifiers) Host.KeyDown(modifier);
        Host.KeyDown(key);
        Host.KeyUp(key);
        foreach (var modifier in modifiers.Reverse()) Host.KeyUp(modifier);
        Settle();
    }

    /// <summary>A key pressed while the overlay window has the keyboard.</summary>
    public static void PressInOverlay(AvaloniaKey key, PhysicalKey physical) => OnUi(() =>
    {
        var window = OverlayOnScreen!;
        window.KeyPress(key, RawInputModifiers.None, physical, null);
        window.KeyRelease(key, RawInputModifiers.None, physical, null);
    });

    /// <summary>Text typed while the overlay window has the keyboard.</summary>
    public static void TypeInOverlay(string text) => OnUi(() => OverlayOnScreen!.KeyTextInput(text));

    /// <summary>The stand-in mouse moves to a screen point, in steps of at most 20 pixels as a hand would move it.</summary>
    public static void MouseTo(int x, int y)
    {
        var from = Cursor();
        var steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(x - from.X), Math.Abs(y - from.Y)) / 20.0));
        for (var step = 1; step <= steps; step++)
        {
            Host.MouseMoveTo(from.X + (x - from.X) * step / steps, from.Y + (y - from.Y) * step / steps);
            Settle();
        }
    }

    public static void MouseButton(bool down)
    {
        Host.MouseButtonChange(Vanara.Windows.Host.MouseButton.Left, down);
        Settle();
    }

    public static void ClickAt(int x, int y)
    {
        MouseTo(x, y);
        MouseButton(down: true);
        MouseButton(down: false);
    }

    /// <summary>The user drags from one screen point to another, holding <paramref name="modifiers"/> throughout.</summary>
    public static void Drag((int X, int Y) from, (int X, int Y) to, params int[] modifiers)
    {
        MouseTo(from.X, from.Y);
        foreach (var modifier in modifiers) Host.KeyDown(modifier);
        MouseButton(down: true);
        MouseTo(to.X, to.Y);
        MouseButton(down: false);
        foreach (var modifier in modifiers.Reverse()) Host.KeyUp(modifier);
        Settle();
    }

    /// <summary>The screen point at the centre of the open grid's (first) preview of <paramref name="desktop"/>.</summary>
    public static (int X, int Y) PreviewCentre(int desktop) => OnUi(() =>
    {
        var grid = OverlayOnScreen!.Grid!;
        return OnScreen(grid, grid.Previews.First(it => it.Desktop.Index == desktop).Bounds.Center);
    });

    /// <summary>The screen point the open grid's preview of <paramref name="desktop"/> shows <paramref name="point"/> of its desktop at.</summary>
    public static (int X, int Y) InPreview(int desktop, int x, int y) => OnUi(() =>
    {
        var grid = OverlayOnScreen!.Grid!;
        var preview = grid.Previews.First(it => it.Desktop.Index == desktop && it.MirroredRegion.Contains(new ScreenPoint(x, y)));
        return OnScreen(grid, preview.Placement.ToOverlay(new ScreenRect(new ScreenPoint(x, y), new ScreenSize(0, 0))).TopLeft);
    });

    private static (int X, int Y) OnScreen(OverlayGrid grid, Quaviren.Geometry.CoordinateSystems.OverlaySpace.OverlayPoint point) =>
        ((int)Math.Round(grid.VirtualScreen.Bounds.Left + point.Right), (int)Math.Round(grid.VirtualScreen.Bounds.Top + point.Down));

    private static POINT Cursor()
    {
        User32.GetCursorPos(out var point);
        return point;
    }

    /// <summary>Runs <paramref name="work"/> on the worker's UI thread, at once when called there.</summary>
    private static T OnUi<T>(Func<T> work) => Environment.CurrentManagedThreadId == UiThreadId.Value ? work() : HeadlessUi.Run(work);

    private static readonly Lazy<int> UiThreadId = new(() => HeadlessUi.Run(() => Environment.CurrentManagedThreadId));

    private static void OnUi(Action work) => OnUi(() => { work(); return 0; });

    /// <summary>Lets the worker's UI thread run what is queued for it, its timers and the stand-in's messages to its windows.</summary>
    public static void Settle(TimeSpan? longer = null)
    {
        var until = DateTime.UtcNow + (longer ?? TimeSpan.Zero);
        do RunUiThreadFor(TimeSpan.FromMilliseconds(10));
        while (DateTime.UtcNow < until);
    }

    /// <summary>Lets the worker's UI thread work until <paramref name="condition"/> holds there, or fails after 10 s.</summary>
    public static void WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!OnUi(condition))
        {
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting until {what}.");
            RunUiThreadFor(TimeSpan.FromMilliseconds(20));
        }
    }

    /// <summary>
    /// The UI thread's loop for a while: Avalonia's dispatcher (its queue and timers), and the messages the stand-in desktop
    /// posted to the windows of that thread, which Avalonia's Win32 dispatcher would pump and its headless one does not.
    /// </summary>
    private static void RunUiThreadFor(TimeSpan slice) => OnUi(() =>
    {
        TestMessageWindowClass.DispatchWaitingMessages();
        using var elapsed = new CancellationTokenSource(slice);
        Dispatcher.UIThread.MainLoop(elapsed.Token);
        TestMessageWindowClass.DispatchWaitingMessages();
    });

    /// <summary>Another app opens a window on the current desktop.</summary>
    public HWND OpenWindow(string title, int left, int top, int width, int height)
    {
        var window = Host.OpenWindow(title, new RECT(left, top, left + width, top + height));
        _otherAppWindows.Add(window);
        return window;
    }

    /// <summary>Another app opens a window, which the user puts on <paramref name="desktop"/>.</summary>
    public HWND OpenWindow(int desktop, string title, int left, int top, int width, int height)
    {
        var window = OpenWindow(title, left, top, width, height);
        Host.MoveWindowToVirtualDesktop(window, DesktopId(desktop));
        // The worker learns of the window and its desktop from the window events, a moment later.
        WaitUntil(() => Resolve<DesktopGrid>().Desktops[desktop - 1].Windows().Any(it => it.Handle.Hwnd == window), $"the worker knows {title} on desktop {desktop}");
        return window;
    }

    /// <summary>Which desktop of the grid (1 on) <paramref name="window"/> is on.</summary>
    public static int DesktopOf(HWND window) => Host.VirtualDesktops.Select(it => it.Id).ToList().IndexOf(Host.WindowVirtualDesktop(window)) + 1;

    /// <summary>A dialog owned by <paramref name="owner"/> opens over it.</summary>
    public HWND OpenDialog(HWND owner, int left, int top, int width, int height)
    {
        var dialog = new Win32OwnedWindowFabric().CreateWindow("STATIC",
            new WindowStyles(User32.WindowStyles.WS_POPUP | User32.WindowStyles.WS_VISIBLE, 0),
            owner, left, top, width, height);
        _dialogs.Add(dialog);
        return dialog;
    }

    public static HostWindowInfo Info(HWND window) => Host.TopLevelWindows().Single(it => it.Handle == window);

    public void Dispose()
    {
        OnUi(() =>
        {
            ApplicationBootstrapper.ShutDownApartmentCluster(_application.Resolve<DesktopGrid>(), _application.Resolve<ForegroundSeizer>());
            _application.DisposeGraph();
        });
        OnUi(_application.UninstallDoors);
        _remoteDesktopSession.Dispose();
        foreach (var dialog in _dialogs) User32.DestroyWindow(dialog);
        foreach (var window in _otherAppWindows) Host.CloseWindow(window);
        var first = DesktopId(1);
        Host.SwitchVirtualDesktop(first);
        foreach (var desktop in _createdDesktops) Host.RemoveVirtualDesktop(desktop, first);
        if (_addedMonitor is { } monitor) Host.RemoveMonitor(monitor);
        _userData.Dispose();
    }

    /// <summary>
    /// The worker's own registrations with the worker start test's stand-ins (the immersive shell's views and the registry's
    /// background mode read from the stand-in desktop) and the switching tests' window system (excluding a window from live
    /// preview, an undocumented user32 export, is skipped). Two more seams: a window's mirror is the documented DWM
    /// thumbnail of the window into the mirror host in place of the undocumented DWM shared visual, and the overlay window
    /// gets the native child window that Avalonia's Win32 platform would give its grid host (see
    /// <see cref="NativelyHostedOverlayWindows"/>). Everything else is the worker's own.
    /// </summary>
    private sealed class OverlayRegistrar : WorkerStartTests.StandInWorkerRegistrar
    {
        public override IComponentRegistrar Clone() => new OverlayRegistrar();

        public override IWindowSystem CreateWindowSystem() => SwitchingWorker.LivePreviewExclusionSkipped.Over(new Win32WindowSystem());

        public override QuavirenComponentRegistrar RegisterWindowMirrorVisualFactory()
        {
            Register(Singleton.For<IWindowMirrorVisualFactory>().CreatedBy((CompositionDevice device) => new ThumbnailMirrors(device)));
            return this;
        }

        public override QuavirenComponentRegistrar RegisterOverlayWindowFactory()
        {
            Register(Singleton.For<IOverlayWindowFactory>().CreatedBy((VirtualScreen screen, CompositionDevice device, NonManagedQuavirenWindows own) =>
                new NativelyHostedOverlayWindows(new OverlayWindowFactory(screen, device, own), screen)));
            return this;
        }
    }

    /// <summary>A window's mirror: a visual of the worker's device, and the window's documented DWM thumbnail in the mirror host.</summary>
    private sealed class ThumbnailMirrors(CompositionDevice device) : IWindowMirrorVisualFactory
    {
        public IWindowMirrorVisual OfVisibleFrame(MirrorHostWindow host, WindowHandle source, ScreenRect bounds, ScreenRect frame) => Of(host, source);

        public IWindowMirrorVisual OfScreenRegion(MirrorHostWindow host, WindowHandle source, ScreenRect readFrom) => Of(host, source);

        private WindowMirrorVisual Of(MirrorHostWindow host, WindowHandle source)
        {
            var thumbnail = Host.RegisterThumbnail(host.Handle.Hwnd, source.Hwnd, new DwmApi.DWM_THUMBNAIL_PROPERTIES { fVisible = true, opacity = 255 });
            return new WindowMirrorVisual(device.CreateVisual(), new DwmSharedVisualHandle(thumbnail.DangerousGetHandle()));
        }
    }

    /// <summary>
    /// The worker's overlay windows, each given what Avalonia's Win32 platform gives a window's native control host and
    /// Avalonia's headless platform does not: the window's own native window (here a stand-in window over the virtual
    /// screen, shown topmost while the Avalonia window is visible) as the parent the grid host creates its child in, and
    /// that child sized to fill it.
    /// </summary>
    private sealed class NativelyHostedOverlayWindows(OverlayWindowFactory windows, VirtualScreen screen) : IOverlayWindowFactory
    {
        private static readonly MethodInfo CreateNativeControl =
            typeof(OverlayGridHostControl).GetMethod("CreateNativeControlCore", BindingFlags.Instance | BindingFlags.NonPublic)!;

        private readonly Dictionary<OverlayWindow, nint> _hosts = [];

        /// <summary>The grid host's child window in <paramref name="window"/>.</summary>
        public nint HostOf(OverlayWindow window) => _hosts[window];

        public IOverlayWindow Create(OverlayController controller)
        {
            var window = (OverlayWindow)windows.Create(controller);
            var frame = new NativeFrameClass().CreateHidden();
            var child = (IPlatformHandle)CreateNativeControl.Invoke(window.Content, [new PlatformHandle(frame.Handle.IntPointer, "HWND")])!;
            _hosts[window] = child.Handle;
            window.PropertyChanged += (_, change) =>
            {
                if (change.Property == Visual.IsVisibleProperty) Place(frame.Handle.Hwnd, new HWND(child.Handle), window.IsVisible);
            };
            window.Closed += (_, _) =>
            {
                _hosts.Remove(window);
                frame.Dispose();
            };
            return window;
        }

        private void Place(HWND frame, HWND child, bool visible)
        {
            if (!visible)
            {
                User32.ShowWindow(frame, ShowWindowCommand.SW_HIDE);
                return;
            }
            var bounds = screen.Bounds;
            User32.SetWindowPos(frame, HWND.HWND_TOPMOST, (int)bounds.Left, (int)bounds.Top, (int)bounds.Width, (int)bounds.Height,
                User32.SetWindowPosFlags.SWP_SHOWWINDOW | User32.SetWindowPosFlags.SWP_NOACTIVATE);
            User32.SetWindowPos(child, HWND.NULL, 0, 0, (int)bounds.Width, (int)bounds.Height,
                User32.SetWindowPosFlags.SWP_NOZORDER | User32.SetWindowPosFlags.SWP_NOACTIVATE);
        }
    }

    /// <summary>The overlay window's native window as the stand-in desktop has it: a hidden tool popup of this process.</summary>
    private sealed class NativeFrameClass : RegisteredWindowClass<MessageReceivingWindow>
    {
        protected override string ClassName => "QuavirenTestOverlayFrame";

        protected override WindowStyles Styles => new(User32.WindowStyles.WS_POPUP, User32.WindowStylesEx.WS_EX_TOOLWINDOW | User32.WindowStylesEx.WS_EX_NOACTIVATE);

        protected override MessageReceivingWindow NewWindow(OwnedWindowHandle handle) => new(handle);

        public MessageReceivingWindow CreateHidden() => Create(parent: null, 0, 0, 0, 0);
    }
}
