using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Compze.Internals.Logging;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Dev;
using Quaviren.Diagnostics;
using Quaviren.Foundation;
using Quaviren.Input.Hotkeys;
using Quaviren.Shell;
using Quaviren.WindowsSubstrate.Abstractions.RemoteDesktop;

namespace Quaviren;

/// <summary>
/// The worker process: the desktops, the overlay, the gestures and the wallpaper, composed by
/// <see cref="ApplicationBootstrapper"/>. The tray, the settings, the licence and updates belong to
/// the supervisor that launches it.
/// </summary>
public class App : Application
{
	private static ILogger? _log;
	private static ILogger Log => _log ??= CompzeLogger.For<App>();

	public override void Initialize() => AvaloniaXamlLoader.Load(this);

	public override void OnFrameworkInitializationCompleted()
	{
		base.OnFrameworkInitializationCompleted();

		_desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
		// Closing windows never ends the process; only an explicit Shutdown call does, which
		// carries the exit code.
		_desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
		_desktop.Exit += (_, _) => DisposeEverything();

		string[] args = _desktop.Args ?? [];
		// Console echo is off only when running with --worker.
		Quaviren.Diagnostics.Logging.Configure(echoToConsole: !args.Contains(WorkerLaunchArguments.LaunchedBySupervisor));

		// The developer harness composes the same application around DevHarness in place of the
		// shell; it returns before crash reporting and stall diagnostics, which stay off for it.
		if (args.Contains("--harness"))
		{
			Log.Info($"Quaviren dev harness starting (args: [{string.Join(' ', args)}]).");
			_application = ApplicationBootstrapper.Bootstrap(new DevHarnessComponentRegistrar(DevHarnessOptions.Parse(args)));
			return;
		}

		CrashReporter.Install();
		UiThreadStallDiagnostics.Install();

		Log.Info($"Quaviren worker starting (pid {Environment.ProcessId}, " +
			$"uiAccess: {UiAccess.IsGrantedToThisProcess}, " +
			$"remote session: {IRemoteDesktopSession.Current.IsActive}, " +
			$"args: [{string.Join(' ', args)}]).");

		_application = ApplicationBootstrapper.Bootstrap(new QuavirenComponentRegistrar());
		var globalHotkeys = _application.Resolve<GlobalHotkeys>();
		// The supervisor asks the worker to quit or restart, and to leave its hotkeys alone while its
		// settings editor captures a chord, over the worker request channel.
		_requests = new WorkerRequestListener(
			Quit,
			suspended => Dispatcher.UIThread.Post(() => SuspendHotkeyInterception(globalHotkeys, suspended)));
		// The system ending the session asks the lifetime to shut down; it then exits as a quit.
		_desktop.ShutdownRequested += (_, _) => Log.Info("The system asks the worker to quit.");
		Log.Info("Quaviren worker running.");
	}

	/// <summary>
	/// While suspended, every chord reaches the focused window untouched; the supervisor's settings
	/// editor is capturing one.
	/// </summary>
	private void SuspendHotkeyInterception(GlobalHotkeys globalHotkeys, bool suspended)
	{
		if (suspended)
		{
			_hotkeyInterceptionSuspension ??= globalHotkeys.SuspendInterception();
			return;
		}
		_hotkeyInterceptionSuspension?.Dispose();
		_hotkeyInterceptionSuspension = null;
	}

	/// <summary>
	/// Ends the worker with the exit code that carries <paramref name="request"/> to the supervisor
	/// (see <see cref="WorkerExitCode"/>). Posted rather than run inline, so shutdown waits until the
	/// current UI work returns.
	/// </summary>
	internal void Quit(WorkerRequest request)
	{
		var exitCode = request == WorkerRequest.Restart ? WorkerExitCode.Restart : WorkerExitCode.QuitForGood;
		Log.Info($"Quaviren worker ending: {request} (exit code {exitCode}).");
		Dispatcher.UIThread.Post(() => _desktop!.Shutdown(exitCode));
	}

	private void DisposeEverything()
	{
		using var disposing = Log.StartActivity("shutdown");
		// No request is taken once the worker is on its way out.
		_requests?.Dispose();
		_requests = null;
		_hotkeyInterceptionSuspension?.Dispose();
		_hotkeyInterceptionSuspension = null;
		if (_application is not { } application) return;
		_application = null;
		// The apartment cluster stops before the graph is disposed, grid first, so nothing queued
		// on the apartment thread runs against disposed components.
		ApplicationBootstrapper.ShutDownApartmentCluster(application.Resolve<DesktopGrid>(), application.Resolve<ForegroundSeizer>());
		application.Dispose();
		Log.Info("Quaviren worker stopped.");
	}

	private IClassicDesktopStyleApplicationLifetime? _desktop;
	private ApplicationBootstrapper.BootstrappedApplication? _application;
	private WorkerRequestListener? _requests;
	private IDisposable? _hotkeyInterceptionSuspension;
}
