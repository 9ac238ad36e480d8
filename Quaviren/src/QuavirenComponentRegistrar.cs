/*
 * Extends the process-level registrar with singleton registrations for the desktop shell: the UI
 * thread, one composition device and the factories built on it, settings and grid configuration
 * loaded from their stores, a wallpaper pixel cache, the WinEvent report publisher and the
 * application root that receives these. Each Register method wraps one factory lambda, whose
 * parameters the container resolves, and ends in __(this) so it returns this registrar and calls
 * can be chained. The methods are virtual, so a subclass can replace a single registration and
 * keep the rest.
 */
using Quaviren.Bootstrapping;
using Quaviren.Composition;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Composition.Mirrors.Windows;
using Quaviren.Composition.Wallpapers;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Owned;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Events;
using Quaviren.Input.Hotkeys;
using Quaviren.Overlay;
using Quaviren.Settings;
using Quaviren.Settings.Desktops;
using Quaviren.Shell;
using Quaviren.WallpaperRendering;
using Quaviren.WindowManagement;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsSubstrate.Abstractions.Events.Windows;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.WinEventReports;
using Compze.DependencyInjection;
using Compze.DependencyInjection.Abstractions;
using Compze.Underscore;

namespace Quaviren;

internal class QuavirenComponentRegistrar : QuavirenProcessComponentRegistrar
{
    /// <summary>
    /// Constructs a new QuavirenComponentRegistrar instead of returning this, so the clone is a
    /// separate registrar object.
    /// </summary>
    public override IComponentRegistrar Clone() => new QuavirenComponentRegistrar();

    /// <summary>
    /// Registers WinEventHookReportPublisher as the single IWinEventReportPublisher and constructs
    /// it with the EventBus resolved from the container.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterWinEventReportPublisher() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            Singleton.For<IWinEventReportPublisher>(),
            (EventBus bus, WindowEventInterpreter interpreter, RestackPublisher restackPublisher,
                DesktopMembershipPublisher membershipPublisher) =>
                new WinEventHookReportPublisher(bus))).__(this);

    // UI-thread capability lives in Core (Core.Threading.IUiThread); the consumer constructs the
    // Avalonia-backed implementation (AvaloniaUiThread) and registers it here.
    public virtual QuavirenComponentRegistrar RegisterUiThread() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            Singleton.For<IUiThread>(),
            () => new AvaloniaUiThread())).__(this);

    /// <summary>
    /// The overlay window factory receives the same CompositionDevice singleton as the visual-tree
    /// binder and the mirror visual factory. It also gets the virtual screen and the set of
    /// non-managed Quaviren windows.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterOverlayWindowFactory() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            Singleton.For<IOverlayWindowFactory>(),
            (VirtualScreen virtualScreen, VorticeEX.DirectCompositionEX.CompositionDevice compositionDevice,
                NonManagedQuavirenWindows nonManagedWindows) =>
                new OverlayWindowFactory(virtualScreen, compositionDevice, nonManagedWindows))).__(this);

    /// <summary>
    /// Unlike the overlay window factory, the snap-zone overlay factory is built from the
    /// non-managed window set alone and takes no composition device.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterSnapZoneOverlayFactory() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            Singleton.For<ISnapZoneOverlayFactory>(),
            (NonManagedQuavirenWindows nonManagedWindows) =>
                new SnapZoneOverlayFactory(nonManagedWindows))).__(this);

    /// <summary>
    /// Binds visual trees to windows through the shared composition device.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterVisualTreeWindowBinder() =>
        Register(ComponentRegistrationExtensions.CreatedBy(
                Singleton.For<IVisualTreeWindowBinder>(),
                (VorticeEX.DirectCompositionEX.CompositionDevice compositionDevice) =>
                    new VisualTreeWindowBinder(compositionDevice)))
            .__(this);

    /// <summary>
    /// Builds window mirror visuals on the shared composition device.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterWindowMirrorVisualFactory() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            Singleton.For<IWindowMirrorVisualFactory>(),
            (VorticeEX.DirectCompositionEX.CompositionDevice compositionDevice) =>
                new WindowMirrorVisualFactory(compositionDevice))).__(this);

    /// <summary>
    /// The Func cast gives the parameterless lambda a concrete delegate type for CreatedBy. Because
    /// the registration is a singleton, every factory above that asks for a CompositionDevice
    /// receives this one instance.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterCompositionDevice() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            Singleton.For<VorticeEX.DirectCompositionEX.CompositionDevice>(),
            (Func<VorticeEX.DirectCompositionEX.CompositionDevice>)(() => new VorticeEX.DirectCompositionEX.CompositionDevice()))).__(this);

    /// <summary>
    /// The container creates the single grid configuration by calling
    /// DesktopGridConfiguration.Load.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterDesktopGridConfiguration() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            Singleton.For<DesktopGridConfiguration>(),
            (Func<DesktopGridConfiguration>)DesktopGridConfiguration.Load))
            .__(this);

    /// <summary>
    /// The same Func cast is used here to register a parameterless constructor as a singleton.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterWallpaperPixelDiskCache() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            Singleton.For<WallpaperPixelDiskCache>(),
            (Func<WallpaperPixelDiskCache>)(() => new WallpaperPixelDiskCache()))).__(this);

    /// <summary>
    /// One AppSettings instance, produced by SettingsStore.Load, is registered under both
    /// AppSettings and IOverlayConfiguration. The cast turns the two-type spec into the form
    /// CreatedBy accepts.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterAppSettings() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            (ComponentRegistrationWithoutInstantiationSpec<AppSettings>)Singleton.For<AppSettings, IOverlayConfiguration>(),
            (Func<AppSettings>)SettingsStore.Load))
        .__(this);

    /// <summary>
    /// AppShell becomes the application root. The two window-gesture types reach it as
    /// IServiceResolver objects instead of resolved instances. Every other dependency, including
    /// the IUiThread registered above, is passed in directly.
    /// </summary>
    public virtual QuavirenComponentRegistrar RegisterApplicationRoot() => Register(
        ComponentRegistrationExtensions.CreatedBy(
            Singleton.For<IApplicationRoot>(),
            (IServiceResolver<AltWinWindowGestures> altWinWindowGesturesResolver,
                IServiceResolver<CtrlWinWindowGestures> ctrlWinWindowGesturesResolver,
                AppSettings settings,
                DesktopGrid desktops,
                ForegroundSeizer foregroundSeizer,
                GlobalHotkeys globalHotkeys,
                CompositionContentFactory contentFactory,
                DesktopMonitorMirrorCache cache,
                RenderedWallpaperReconciler wallpaperReconciler,
                IWinEventReportPublisher windowEventPublisher,
                EventBus eventBus,
                OverlaysControllerHub overlaysControllerHub,
                CurrentTaskbarCapturePolicy taskbarCapture,
                GlobalHotkeyActions hotkeyActions,
                IUiThread uiThread) =>
                new AppShell(
                    altWinWindowGesturesResolver,
                    ctrlWinWindowGesturesResolver,
                    settings,
                    desktops,
                    foregroundSeizer,
                    globalHotkeys,
                    contentFactory,
                    cache,
                    wallpaperReconciler,
                    windowEventPublisher,
                    eventBus,
                    overlaysControllerHub,
                    taskbarCapture,
                    hotkeyActions,
                    uiThread)))
            .__(this);
}
