using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Compze.Internals.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using Quaviren.Diagnostics;
using Quaviren.Dev;
using Quaviren.Foundation;
using Quaviren.Interop;
using Quaviren.Settings;
using Quaviren.Shell;
using VorticeEX.DirectCompositionEX;

namespace Quaviren;

/// <summary>
/// The shell process: the tray icon, the configurator window, the overlay host.
/// </summary>
public class App : Application
{
	private static ILogger? _log;
	private static ILogger Log => _log ??= CompzeLogger.For<App>();

	public override void Initialize() => AvaloniaXamlLoader.Load(this);

	/// <summary>
	/// The COM apartment thread the workforce runs on — the singleton every workforce worker shares. Installed by the composition root before anything
	/// marshals onto it (<see cref="InstallApartmentThread"/>).
	/// </summary>
	internal static IApartmentThread ApartmentThread => _apartmentThread
		?? throw new InvalidOperationException($"The application apartment isn't running. The composition root installs it via {nameof(App)}.{nameof(InstallApartmentThread)}() at startup, before " + $"anything marshals onto it.");

	/// <summary>
	/// The shared DirectComposition device the overlays draw with — one per process, installed by the composition root before anything composes
	/// (<see cref="InstallCompositionDevice"/>).
	/// </summary>
	internal static CompositionDevice CompositionDevice => _compositionDevice
		?? throw new InvalidOperationException($"The application composition device isn't installed. The composition root installs it via {nameof(App)}.{nameof(InstallCompositionDevice)}() at startup, " + $"before anything composes.");

	/// <summary>
	/// Installs the COM apartment thread every workforce worker marshals onto — the composition root's job, done once at startup before anything
	/// marshals. Dispose it at shutdown to stop the thread and close out the apartment.
	/// </summary>
	internal static IDisposable InstallApartmentThread()
	{
		// Installs once; a second install fails this assertion until the previous installation is
		// disposed.
		Compze.Contracts.TAssertions.True(Compze.Contracts.PipeAssert._assert<bool>(_apartmentThread == null, "_apartmentThread is null"));
		_apartmentThread = new StaApartmentThread();
		return new Installation(_apartmentThread, () => _apartmentThread = null);
	}

	internal static IDisposable InstallCompositionDevice()
	{
		Compze.Contracts.TAssertions.True(Compze.Contracts.PipeAssert._assert<bool>(_compositionDevice == null, "_compositionDevice is null"));
		_compositionDevice = new CompositionDevice();
		return new Installation(_compositionDevice, () => _compositionDevice = null);
	}

	private sealed class Installation(IDisposable instance, Action clear) : IDisposable
	{
		public void Dispose()
		{
			// The instance is disposed before the static is cleared, so the accessor still returns
			// it while disposal runs.
			instance.Dispose();
			clear();
		}
	}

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
		Quaviren.Diagnostics.Logging.Configure(echoToConsole: !args.Contains("--worker"));

		// The developer tools return before crash reporting, stall diagnostics and settings load,
		// so none of these run in those modes.
		if (args.Contains("--harness"))
		{
			_devHarness = DevHarness.Open(args);
			return;
		}

		if (args.Contains("--settings"))
		{
			_devSettings = DevSettings.Open();
			return;
		}

		CrashReporter.Install();
		UiThreadStallDiagnostics.Install();

		Log.Info($"Quaviren worker starting (pid {Environment.ProcessId}, " +
			$"uiAccess: {UiAccess.IsGrantedToThisProcess}, " +
			$"remote session: {RemoteDesktopSession.IsActive}, " +
			$"args: [{string.Join(' ', args)}]).");

		var settings = SettingsStore.Load();
		_shell = new AppShell(
			settings,
			RequestRestart,
			InstallStagedUpdate,
			showResetNotice: args.Contains("--config-reset-notice"));
	}

	private void InstallStagedUpdate()
	{
		// Exit code 12 asks for the staged update to be installed, distinct from the restart
		// codes.
		Dispatcher.UIThread.Post(() => _desktop!.Shutdown(12));
	}

	private void RequestRestart(bool showResetNotice)
	{
		// Posted rather than called inline, so shutdown waits until the current UI work returns.
		// Exit code 11 asks for a restart that shows the reset notice and 10 for a plain restart.
		Dispatcher.UIThread.Post(() => _desktop!.Shutdown(showResetNotice ? 11 : 10));
	}

	private void DisposeEverything()
	{
		using var disposing = Log.StartActivity("shutdown");
		// Any of these may be null, depending on which mode started.
		_shell?.Dispose();          // unsubscribe + dispose the workforce + close the tray
		_devHarness?.Dispose();
		_devSettings?.Dispose();
	}

	private IClassicDesktopStyleApplicationLifetime? _desktop;
	private AppShell? _shell;
	private DevHarness? _devHarness;
	private DevSettings? _devSettings;
	private static StaApartmentThread? _apartmentThread;
	private static CompositionDevice? _compositionDevice;
}
