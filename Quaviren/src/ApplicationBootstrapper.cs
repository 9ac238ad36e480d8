using System;
using Compze.DependencyInjection;
using Compze.DependencyInjection.Abstractions;
using Compze.DependencyInjection.Microsoft;
using Quaviren.Composition;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Composition.Mirrors.Windows;
using Quaviren.Composition.Wallpapers;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Owned;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Events;
using Quaviren.Foundation.COM;
using Quaviren.Input;
using Quaviren.Input.Hotkeys;
using Quaviren.Overlay;
using Quaviren.Overlay.PerMonitor;
using Quaviren.Overlay.Stitched;
using Quaviren.Settings;
using Quaviren.Settings.Desktops;
using Quaviren.Shell;
using Quaviren.Telemetry.Analytics;
using Quaviren.Telemetry.Metrics;
using Quaviren.WallpaperRendering;
using Quaviren.WindowManagement;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsShellFacade.WindowHandles.ApplicationViews;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.Input.Injection;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.Settings;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using VorticeEX.DirectCompositionEX;

// I realize that Bootstrapping the app and Bootstrapping the container are two very different things.
// However, the goal of this record is that the ENTIRE app is reduced to this record, so that even previously-singleton resourced
// are now visibly tracked as owned by this root singleton namespace.

// Doors management:
// Any doors we create, such as the threaction doors of the synchronization context
// or any InstallForProcess doors, should be created and disposed of here
// or any other method that is called during the boot process.

namespace Quaviren;

internal static class ApplicationBootstrapper
{
	/// <summary>
	/// Builds the whole application in a fixed order. The process-wide services come first, then
	/// the container registrations, then the container build. It returns the container together
	/// with every process-wide install handle, so exit can release each one.
	/// </summary>
	internal static BootstrappedApplication Bootstrap(QuavirenComponentRegistrar registrar)
	{
		// The window system is created before the container exists. The same instance is installed
		// process-wide here and registered in the container below, so code that reaches it either
		// way sees one object.
		var windowSystem = registrar.CreateWindowSystem();
		// Each InstallForProcess returns an IDisposable handle. It is kept until
		// BootstrappedApplication.UninstallDoors, and dropping it here would leave the install in
		// place at exit.
		var installedWindowSystem = IWindowSystem.InstallForProcess(windowSystem);
		// The event bus is built outside the container for the same reason as the window system.
		// The instance installed here is handed to Singleton.For<EventBus>().Instance below.
		var eventBus = new EventBus();
		var installedEventBus = EventBus.InstallForProcess(eventBus);
		// The owned-window set must exist before the WindowRegistry, which takes it as a
		// constructor argument.
		var owned = new NonManagedQuavirenWindows();
		var installedNonManagedQuavirenWindows = NonManagedQuavirenWindows.InstallForProcess(owned);

		// The AppView sweep is what keeps the grid trusting first-seen actions
		// after the shell leaves a window off-desktop: it asks the shell directly
		// which increment a window was last seen on, and lets the registry shelve
		// it inertly as a "desktop abstainer" while the answer says it left this
		// grid (the Edge-PWA trap). One broker instance receives both call sites'
		// calls; it holds no thread affinity, so constructing it here on the main
		// thread is safe and builds no collection graph.
		var desktopAffinitySweep = new DesktopAffinitySweep(new ApplicationViewReader(registrar.CreateApplicationViews()));
		// This depends on owned, windowSystem and desktopAffinitySweep, so it has to stay below
		// all three. The instance is installed process-wide and also registered as the container's
		// WindowRegistry singleton.
		var windowRegistry = new WindowRegistry(owned, windowSystem, desktopAffinitySweep);
		var installedWindowRegistry = WindowRegistry.InstallForProcess(windowRegistry);


		// The builder is created before any registrar.Register call. All registrations below must
		// happen before builder.Build().
		var builder = new MicrosoftContainerBuilder(registrar);
		// These registrar calls supply services that the factories below resolve by type, such as
		// AppSettings, IUiThread, CompositionDevice, IApartmentThread and the virtual desktop
		// services. Removing one leaves a factory parameter without a registration.
		registrar.RegisterAppSettings();
		registrar.RegisterApplicationRoot();
		// the WinEventReportPublisher owns and runs its own background thread SeparateThreadForWinEventReportPublisher
		registrar.RegisterWinEventReportPublisher();
		registrar.RegisterUiThread();
		registrar.RegisterOverlayWindowFactory();
		registrar.RegisterSnapZoneOverlayFactory();
		registrar.RegisterVisualTreeWindowBinder();
		registrar.RegisterWindowMirrorVisualFactory();
		registrar.RegisterDesktopGridConfiguration();
		registrar.RegisterWallpaperPixelDiskCache();
		registrar.RegisterCompositionDevice();
		registrar.RegisterApartmentThread();
		registrar.RegisterVirtualDesktopCapabilities();
		registrar.RegisterWindowsShellComponents();

		// Existing instances are registered with Instance(...) so the container hands out the same
		// objects already installed for the process. The other singletons are built lazily by
		// their CreatedBy factories, and their lambda parameters are resolved from the container
		// by type.
		registrar.Register(
			Singleton.For<IWindowSystem>().Instance(windowSystem),
			Singleton.For<EventBus>().Instance(eventBus),
			Singleton.For<NonManagedQuavirenWindows>().Instance(owned),
			Singleton.For<WindowRegistry>().Instance(windowRegistry),
			Singleton.For<WindowEventInterpreter>().CreatedBy((EventBus bus, WindowRegistry registry) => new WindowEventInterpreter(bus, registry)),
			Singleton.For<RestackPublisher>()
				.CreatedBy((EventBus bus, WindowRegistry registry, IUiThread uiThread) => new RestackPublisher(bus, registry, uiThread)),
			Singleton.For<DesktopMembershipPublisher>()
				.CreatedBy((EventBus bus, WindowRegistry registry, IUiThread uiThread) => new DesktopMembershipPublisher(bus, registry, uiThread)),
			Singleton.For<InputHookThread>()
				.CreatedBy((() => new InputHookThread())),
			// Singletons registered for IN-PROCESS WINDOW ACTIVATION:
			// the apartment interaction glue. ForegroundSeizer drives
			// AttachThreadInput/SetForegroundWindow/AllowSetForegroundWindow — real window activation,
			// never a synthesized click, used as the keyboard-landing follow-through of a desktop
			// switch/summon (see its doc and ForegroundRestorer).
			// It is apartment-interactive code, so it runs on the calling thread — not an external
			// forwarding thread. That keeps the ordering honest: when the post-switch work below
			// fires the seize, the switch has already completed and the target desktop is settled, so
			// the seize lands on a settled desktop rather than mid-transition.
			Singleton.For<ForegroundSeizer>()
			.CreatedBy((IApartmentThread apartmentThread) => new ForegroundSeizer(apartmentThread)),
			// Render layer -> input: the predicted region of real screen cells the grid covers.
			// Bound once here from the configured overlay shape; the input-intent detector
			// (via the overlay) consults it per event — content-aware routing, doing the mass
			// calculation so a static HWND can stay fully hit-transparent.
			Singleton.For<ConfiguredGridShape>()
			.CreatedBy((AppSettings settings) => new ConfiguredGridShape(new(settings.Rows, settings.Columns))),

			Singleton.For<ForegroundRestorer>()
			.CreatedBy(
				(IVirtualDesktops virtualDesktops, ForegroundSeizer foregroundSeizer, WindowRegistry registry) =>
					new ForegroundRestorer(virtualDesktops, foregroundSeizer, registry)),


			Singleton.For<DesktopBackgrounds>()
			.CreatedBy(
				(IVirtualDesktops virtualDesktops, DesktopGridConfiguration configuration, IMachineBackgroundSystem machineBackground) =>
				new DesktopBackgrounds(virtualDesktops, configuration, machineBackground)),

			Singleton.For<DesktopTaskbars>()
			.CreatedBy(
				(IVirtualDesktops virtualDesktops, WindowRegistry registry) =>
				new DesktopTaskbars(virtualDesktops, registry)),

			// One DesktopGrid singleton, wired from the virtual desktops
			// service + the foreground service + the apartment thread.
			// Ctor binds the accessor the shell/automation seams read, starts its
			// own cluster thread, and creates + holds its DesktopLayer overlay window.
			Singleton.For<DesktopGrid>()
			.CreatedBy(
				(ConfiguredGridShape configuredGridShape,
				ForegroundSeizer foregroundSeizer,
				IVirtualDesktops virtualDesktops,
				IApartmentThread apartmentThread,
				VirtualScreen virtualScreen,
				WindowRegistry registry,
				DesktopGridConfiguration configuration,
				ForegroundRestorer foregroundRestorer,
				DesktopBackgrounds backgrounds,
				DesktopTaskbars taskbars,
				EventBus bus) =>
				new DesktopGrid(
					configuredGridShape,
					foregroundSeizer,
					virtualDesktops,
					apartmentThread,
					virtualScreen,
					registry,
					configuration,
					foregroundRestorer,
					backgrounds,
					taskbars,
					bus)),

			Singleton.For<CompositionContentFactory>()
			.CreatedBy(
				(CompositionDevice compositionDevice, VirtualScreen virtualScreen, WallpaperPixelDiskCache wallpaperPixelDiskCache, IUiThread uiThread) =>
				new CompositionContentFactory(compositionDevice, virtualScreen, wallpaperPixelDiskCache, uiThread)),

			// After Descktops/Grid DesktopGrid is defined, and which bakes in the occupied workspace mirrors
			// its dependency entails.
			Singleton.For<DesktopMonitorMirrorCache>()
            .CreatedBy((CompositionContentFactory contentFactory, VirtualScreen virtualScreen, DesktopGrid desktopGrid, CompositionDevice compositionDevice, WallpaperLayer wallpaperLayer, WindowRegistry registry, EventBus bus) =>
            new DesktopMonitorMirrorCache(contentFactory, virtualScreen, desktopGrid, compositionDevice, wallpaperLayer, registry, bus)),

			Singleton.For<RenderedWallpaperReconciler>()
			.CreatedBy(
				(CompositionContentFactory compositionContentFactory,
				DesktopGrid desktopGrid,
				VirtualScreen virtualScreen,
				WallpaperLayer wallpaperLayer,
				CompositionDevice compositionDevice,
				IWallpaperDisplayTakeover wallpaperDisplayTakeover,
				IUiThread uiThread) =>
				new RenderedWallpaperReconciler(
					compositionContentFactory,
					desktopGrid,
					virtualScreen,
					wallpaperLayer,
					compositionDevice,
					wallpaperDisplayTakeover,
					uiThread)),

#region Metrics.
			// The event bus the MetricsDispatchStack.Value fork points subscribe their pipelines to.
			// Singleton registration: AnalyticsEventBus is mostly a class, so substitutability is near-free —
			// kept for the visibility in the container as a way to monitor the exact types of data in our data.
			// Singleton so the pipeline forks find the ONE bus the lifecycle events were published on;
			// the sink is a process counter, nothing per-subscriber lives on the bus.
			Singleton.For<AnalyticsEventBus>()
				.CreatedBy(() => new AnalyticsEventBus()),
			// MetricResultsPublisher is the new primitives' emit target —
			// no framework type acts as one, so it ships the in-process
			// one; routing to EF and non-EF endpoints is a later fork of this instance.
			Singleton.For<MetricResultsPublisher>()
				.CreatedBy(() => new MetricResultsPublisher()),
			// The metric-info-lifetime pilot — chosen because it has zero existing
			// consumers: no object reads toggle latency, so its bus never carried it. Its
			// relationship to the event bus is PUBLISH-ONLY by design: a metric DECLARES the
			// lifetime but ships no analysis surface. Held here only so a later fork, which delineates the meaning of
			// the data it collects, can subscribe it when that data finally exists.
			Singleton.For<ToggleOverlayGridHotkeyTriggeredToZoomStart>()
				.CreatedBy((AnalyticsEventBus analyticsEventBus, MetricResultsPublisher metricResultsPublisher) => new ToggleOverlayGridHotkeyTriggeredToZoomStart(analyticsEventBus, metricResultsPublisher)),
			// The desktop-TRANSITION-start instrument — two hotkey triggers give it two chains:
			// this chain (switch → glide start) and the legacy latency one (→ latched frame).
			Singleton.For<SwitchOneDesktopOverHotkeyTriggeredToGlideStart>()
				.CreatedBy((AnalyticsEventBus analyticsEventBus, MetricResultsPublisher metricResultsPublisher) => new SwitchOneDesktopOverHotkeyTriggeredToGlideStart(analyticsEventBus, metricResultsPublisher)),
#endregion
			Singleton.For<PhysicallyHeldModifiers>()
				.CreatedBy(() => new PhysicallyHeldModifiers()),
			Singleton.For<GlobalHotkeys>().CreatedBy(
				(InputHookThread inputHookThread, PhysicallyHeldModifiers physicallyHeldModifiers, ILowLevelInputHooks inputHooks, AnalyticsEventBus analyticsEventBus, IUiThread uiThread) =>
				new GlobalHotkeys(inputHookThread, physicallyHeldModifiers, inputHooks, analyticsEventBus, uiThread)),

			Singleton.For<WindowSnapsuggestionsSuppressor>()
				.CreatedBy((ISnapSuggestionsSetting snapSuggestionsSetting, IUiThread uiThread) => new WindowSnapsuggestionsSuppressor(snapSuggestionsSetting, uiThread)),

			Singleton.For<ShellSnap>().CreatedBy(
				(InputHookThread inputHookThread, PhysicallyHeldModifiers physicallyHeldModifiers, WindowSnapsuggestionsSuppressor windowSnapSuggestionsSuppressor, IInputInjector inputInjector, IUiThread uiThread) =>
				new ShellSnap(inputHookThread, physicallyHeldModifiers, windowSnapSuggestionsSuppressor, inputInjector, uiThread)),

			Singleton.For<WallpaperLayer>()
			.CreatedBy(
				(WindowRegistry registry, IWindowSystem windowSystemSeam, IUiThread uiThread) =>
					new WallpaperLayer(registry, windowSystemSeam, uiThread)),

			Singleton.For<DesktopVisibilityChecker>()
			.CreatedBy((IServiceResolver<OverlaysControllerHub> overlaysControllerHub,
				IServiceResolver<GlobalHotkeyActions> globalHotkeyActions) => new DesktopVisibilityChecker(overlaysControllerHub, globalHotkeyActions)),

            Singleton.For<StitchedOverlayController>()
            .CreatedBy((DesktopMonitorMirrorCache cache,
                DesktopGrid desktops,
				IOverlayConfiguration overlayConfiguration,
				GlobalHotkeys globalHotkeys,
				AnalyticsEventBus analyticsEventBus,
				RenderedWallpaperReconciler wallpaperReconciler,
				VirtualScreen virtualScreen,
				ShellSnap shellSnap,
				CompositionContentFactory contentFactory,
				CompositionDevice compositionDevice,
				WallpaperLayer wallpaperLayer,
                PhysicallyHeldModifiers physicallyHeldModifiers,
                EventBus bus,
                WindowRegistry registry,
                IOverlayWindowFactory overlayWindowFactory,
                IUiThread uiThread) => new StitchedOverlayController(cache, desktops, overlayConfiguration,  globalHotkeys,  analyticsEventBus, wallpaperReconciler, virtualScreen, shellSnap, contentFactory, compositionDevice, wallpaperLayer, physicallyHeldModifiers, bus, registry,  overlayWindowFactory, uiThread)),

			// Wired from the same cache/desktops as StitchedOverlayController.
			// The per-monitor-windows host for OverlayPinPolicy.Monitor — its Start()
			// owns the per-monitor window lifecycle (current sim does this in
			// StitchedOverlayController.Start; mirrored 1:1 here).
			Singleton.For<PerMonitorOverlayController>()
			.CreatedBy((DesktopMonitorMirrorCache cache,
				DesktopGrid desktops,
				IOverlayConfiguration overlayConfiguration,
				GlobalHotkeys globalHotkeys,
				AnalyticsEventBus analyticsEventBus,
				RenderedWallpaperReconciler wallpaperReconciler,
				VirtualScreen virtualScreen,
				ShellSnap shellSnap,
				CompositionContentFactory contentFactory,
				CompositionDevice compositionDevice,
				WallpaperLayer wallpaperLayer,
				PhysicallyHeldModifiers physicallyHeldModifiers,
				EventBus bus,
				WindowRegistry registry,
				IOverlayWindowFactory overlayWindowFactory,
				IUiThread uiThread) => new PerMonitorOverlayController(
					cache,
					desktops,
					overlayConfiguration,
					globalHotkeys,
					analyticsEventBus,
					wallpaperReconciler,
					virtualScreen,
					shellSnap,
					contentFactory,
					compositionDevice,
					wallpaperLayer,
					physicallyHeldModifiers,
					bus,
					registry,
					overlayWindowFactory,
					uiThread)),

			// DesktopGrid passed to the hub which then forwards onward to both overlay controllers.
			Singleton.For<OverlaysControllerHub>()
				.WithServiceResolver()
				.CreatedBy((StitchedOverlayController stitchedController,
				PerMonitorOverlayController perMonitorController,
				DesktopGrid desktops,
				WallpaperLayer wallpaperLayer,
				IUiThread uiThread)
				=> new OverlaysControllerHub(stitchedController,perMonitorController, desktops, wallpaperLayer, uiThread)),

            Singleton.For<CurrentTaskbarCapturePolicy>()
				.CreatedBy(
					(DesktopGrid desktops,
					OverlaysControllerHub overlaysControllerHub,
					DesktopVisibilityChecker desktopVisibilityChecker,
					IUiThread uiThread) =>
						new CurrentTaskbarCapturePolicy(desktops, overlaysControllerHub, desktopVisibilityChecker, uiThread)),
			
			Singleton.For<GlobalHotkeyActions>()
            .WithServiceResolver()
			.CreatedBy((AppSettings settings,
				GlobalHotkeys globalHotkeys,
				AnalyticsEventBus analyticsEventBus,
				DesktopGrid desktopGrid,
				OverlaysControllerHub overlaysControllerHub,

				DesktopMonitorMirrorCache cache,
				RenderedWallpaperReconciler wallpaperReconciler,
				CurrentTaskbarCapturePolicy taskbarCapture,
				VirtualScreen virtualScreen,
				CompositionDevice compositionDevice,
				WallpaperLayer wallpaperLayer,

                WindowRegistry registry,
                IUiThread uiThread) =>
				new GlobalHotkeyActions(settings, globalHotkeys, analyticsEventBus, desktopGrid, overlaysControllerHub, cache, wallpaperReconciler, taskbarCapture, virtualScreen, compositionDevice, wallpaperLayer, registry, uiThread)),

			// Triple-finger landing+activating: alt+win zone snapping.
            TrackedTransient.For<AltWinWindowGestures>()
                .AllowSingletonDependent()
                .WithServiceResolver()
                .CreatedBy(
                    (DesktopVisibilityChecker desktopVisibilityChecker,
                        VirtualScreen virtualScreen,
                        InputHookThread inputHookThread,
                        ILowLevelInputHooks inputHooks,
                        IInputInjector inputInjector,
                        ShellSnap shellSnap,
                        PhysicallyHeldModifiers physicallyHeldModifiers,
                        WindowRegistry registry,
                        ISnapZoneOverlayFactory snapZoneOverlayFactory,
                        IUiThread uiThread) =>
                    new AltWinWindowGestures(desktopVisibilityChecker, virtualScreen, inputHookThread, inputHooks, inputInjector, shellSnap, physicallyHeldModifiers, registry, snapZoneOverlayFactory, uiThread)),

			// Double-finger resizing, triple-finger dragging.
			TrackedTransient.For<CtrlWinWindowGestures>()
                .AllowSingletonDependent()
                .WithServiceResolver()
                .CreatedBy(
                    (DesktopVisibilityChecker desktopVisibilityChecker,
                        InputHookThread inputHookThread,
                        ILowLevelInputHooks inputHooks,
                        IInputInjector inputInjector,
                        ShellSnap shellSnap,
                        PhysicallyHeldModifiers physicallyHeldModifiers,
                        WindowRegistry registry,
                        ISnapZoneOverlayFactory snapZoneOverlayFactory,
                        IUiThread uiThread) =>
                    new CtrlWinWindowGestures(desktopVisibilityChecker, inputHookThread, inputHooks, inputInjector, shellSnap, physicallyHeldModifiers, registry, snapZoneOverlayFactory, uiThread))
								);

		// Build runs only after every registration above. Nothing may be resolved from the
		// container before this point.
		var container = builder.Build();
		// These services exist only inside the container. They are resolved from it and then
		// installed process-wide, which means they are container-owned.
		// BootstrappedApplication.Dispose disposes the container before it removes these installs.
		var installedVirtualScreen = VirtualScreen.InstallForProcess(container.Resolve<VirtualScreen>());
		var installedInputState = IInputState.InstallForProcess(container.Resolve<IInputState>());
		var installedShowShadows = IShowShadowsUnderWindowsSetting.InstallForProcess(container.Resolve<IShowShadowsUnderWindowsSetting>());
		var installedOwnedWindowFabric = IOwnedWindowFabric.InstallForProcess(container.Resolve<IOwnedWindowFabric>());
		var installedVisualTreeWindowBinder = IVisualTreeWindowBinder.InstallForProcess(container.Resolve<IVisualTreeWindowBinder>());
		var installedWindowMirrorVisualFactory = IWindowMirrorVisualFactory.InstallForProcess(container.Resolve<IWindowMirrorVisualFactory>());

		// Metrics → startup: an explicit startup call instead of a registered singleton
		// touched from several call sites.
		MetricsStartup.StartAll(container.RootResolver);

		// Resolving the application root is what actually starts the application graph. The
		// returned instance is not stored; the container holds it as a registered service.
		container.Resolve<IApplicationRoot>();

		// Argument order must match the BootstrappedApplication constructor exactly. Every handle
		// is typed as IDisposable, so swapping two of them still compiles but stores each handle
		// in the wrong field.
		return new BootstrappedApplication(
			container,
			installedEventBus,
			installedWindowRegistry,
			installedNonManagedQuavirenWindows,
			installedVirtualScreen,
			installedInputState,
			installedShowShadows,
			installedVisualTreeWindowBinder,
			installedWindowMirrorVisualFactory,
			installedOwnedWindowFabric,
			installedWindowSystem);
	}

	/// <summary>
	/// Stops the apartment cluster. The grid goes first because DesktopGrid is constructed with the
	/// ForegroundSeizer; stopping the seizer first would leave the grid running against a stopped
	/// dependency.
	/// </summary>
	internal static void ShutDownApartmentCluster(DesktopGrid desktopGrid, ForegroundSeizer foregroundSeizer)
	{
		desktopGrid.Shutdown();
		foregroundSeizer.Shutdown();
	}

	/// <summary>
	/// Owns the built container and every process-wide install handle created in Bootstrap. Dispose
	/// releases the container graph first and then the installs.
	/// </summary>
	internal sealed class BootstrappedApplication : IDisposable
	{
		private readonly IDependencyInjectionContainer _container;
		private readonly IDisposable _installedEventBus;
		private readonly IDisposable _installedWindowRegistry;
		private readonly IDisposable _installedNonManagedQuavirenWindows;
		private readonly IDisposable _installedVirtualScreen;
		private readonly IDisposable _installedInputState;
		private readonly IDisposable _installedShowShadows;
		private readonly IDisposable _installedVisualTreeWindowBinder;
		private readonly IDisposable _installedWindowMirrorVisualFactory;
		private readonly IDisposable _installedOwnedWindowFabric;
		private readonly IDisposable _installedWindowSystem;

		/// <summary>
		/// Only stores what Bootstrap hands over, with no null checks. A null handle surfaces only
		/// later, as a NullReferenceException in UninstallDoors.
		/// </summary>
		public BootstrappedApplication(
			IDependencyInjectionContainer container,
			IDisposable installedEventBus,
			IDisposable installedWindowRegistry,
			IDisposable installedNonManagedQuavirenWindows,
			IDisposable installedVirtualScreen,
			IDisposable installedInputState,
			IDisposable installedShowShadows,
			IDisposable installedVisualTreeWindowBinder,
			IDisposable installedWindowMirrorVisualFactory,
			IDisposable installedOwnedWindowFabric,
			IDisposable installedWindowSystem)
		{
			_container = container;
			_installedEventBus = installedEventBus;
			_installedWindowRegistry = installedWindowRegistry;
			_installedNonManagedQuavirenWindows = installedNonManagedQuavirenWindows;
			_installedVirtualScreen = installedVirtualScreen;
			_installedInputState = installedInputState;
			_installedShowShadows = installedShowShadows;
			_installedVisualTreeWindowBinder = installedVisualTreeWindowBinder;
			_installedWindowMirrorVisualFactory = installedWindowMirrorVisualFactory;
			_installedOwnedWindowFabric = installedOwnedWindowFabric;
			_installedWindowSystem = installedWindowSystem;
		}

		/// <summary>
		/// Plain pass-through to the container, so it follows the container's rules for
		/// unregistered types. It should not be called after DisposeGraph.
		/// </summary>
		internal TComponent Resolve<TComponent>() where TComponent : class
		{
			return _container.Resolve<TComponent>();
		}

		/// <summary>
		/// Disposing the container disposes the components it built. The process-wide installs stay
		/// in place until UninstallDoors runs, so those components can still reach them while they
		/// shut down.
		/// </summary>
		internal void DisposeGraph()
		{
			_container.Dispose();
		}

		/// <summary>
		/// Disposes each install handle in sequence. If one throws, the handles after it are not
		/// disposed. The window system is removed last, after every install that was set up using
		/// it or alongside it.
		/// </summary>
		internal void UninstallDoors()
		{
			_installedEventBus.Dispose();
			_installedWindowRegistry.Dispose();
			_installedNonManagedQuavirenWindows.Dispose();
			_installedVirtualScreen.Dispose();
			_installedInputState.Dispose();
			_installedShowShadows.Dispose();
			_installedVisualTreeWindowBinder.Dispose();
			_installedWindowMirrorVisualFactory.Dispose();
			_installedOwnedWindowFabric.Dispose();
			_installedWindowSystem.Dispose();
		}

		/// <summary>
		/// Order matters. The graph is disposed while the process-wide installs still exist, and
		/// only then are the installs removed. Reversing the two would leave components being
		/// disposed unable to reach the event bus, registry or window system.
		/// </summary>
		public void Dispose()
		{
			DisposeGraph();
			UninstallDoors();
		}
	}
	
}
