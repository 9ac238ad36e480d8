/*
 * Keeps the tray icon in step with the virtual desktops and the worker's state, and opens the
 * app's windows from the tray menu. The constructor builds the menu, starts auto-update where it
 * applies, subscribes to desktop and supervisor events, and then draws the icon once. Every event
 * handler posts its work to the UI dispatcher, and a _disposed check there drops work that runs
 * after Dispose. The icon shows the grid with the current desktop highlighted. From failed mode
 * until the next worker launch it shows an error image instead.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Quaviren.AvaloniaEX.ControlsEX;
using Quaviren.Events;
using Quaviren.Geometry;
using Quaviren.Licensing;
using Quaviren.Settings;
using Quaviren.Settings.Profiles;
using Quaviren.Supervisor.About;
using Quaviren.Supervisor.Licensing;
using Quaviren.Supervisor.ProblemReporting;
using Quaviren.Supervisor.SettingsEditor;
using Quaviren.Supervisor.Supervision;
using Quaviren.Supervisor.Updating;
using Quaviren.Updating;
using System;
using SupervisorDomain = Quaviren.Supervisor.Supervision.Supervisor;
using DesktopEvent = Quaviren.WindowsSubstrate.Abstractions.Events.VirtualDesktops.IVirtualDesktopEvent;
using IVirtualDesktops = Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops.IVirtualDesktops;

namespace Quaviren.Supervisor.Tray;

internal sealed class TrayPresence : IDisposable
{
    private readonly SupervisorDomain _supervisor;
    private readonly IVirtualDesktops _desktops;
    private readonly IDisposable _desktopEventSubscription;
    private readonly TrayIcon _icon;
    private readonly Entitlement _entitlement;
    private readonly StagedUpdateOffers _stagedUpdateOffers;
    private readonly AutoUpdater? _autoUpdater;
    private readonly Dispatcher _uiThread = Dispatcher.UIThread;
    /// <summary>
    /// Each window kind has its own holder, so each can be shown or brought forward separately, and
    /// all four are closed in Dispose.
    /// </summary>
    private readonly SingleOpenWindow<SettingsWindow> _settingsWindow = new();
    private readonly SingleOpenWindow<AboutWindow> _aboutWindow = new();
    private readonly SingleOpenWindow<LicenseWindow> _licenseWindow = new();
    private readonly SingleOpenWindow<ReportProblemWindow> _reportProblemWindow = new();

    /// <summary>
    /// The grid shape comes from settings at construction and again on each worker launch. Saving
    /// settings alone does not change it.
    /// </summary>
    private GridShape _shape;
    /// <summary>
    /// This is set when the supervisor enters failed mode and cleared on the next worker launch.
    /// While it is set, RefreshIcon draws the error image.
    /// </summary>
    private bool _workerFailed;
    /// <summary>
    /// Posted callbacks check this field, because work queued before Dispose may still run after
    /// it.
    /// </summary>
    private bool _disposed;

    public TrayPresence(SupervisorDomain supervisor, Entitlement entitlement)
    {
        _supervisor = supervisor;
        _entitlement = entitlement;
        _shape = ShapeFromSettings();
        _desktops = supervisor.Desktops;
        var trayIconContinuity = new TrayIconPromotionContinuity(supervisor.NotifyIconSettings);

        _icon = new TrayIcon(
            OpenSettings,
            OpenLicense,
            EntitlementWording.TrayMenuLabel(entitlement),
            supervisor.QuitForGood,
            OpenAbout,
            OpenReportProblem);
        trayIconContinuity.RestorePromotionForNewVersion();

        // This object has to exist before the updater starts, because its OfferStagedUpdateToUser
        // method is the updater's callback.
        _stagedUpdateOffers = new StagedUpdateOffers(_icon, supervisor.ApplyStagedUpdate);
        // Auto-update runs only for the installed build.
        _autoUpdater = AutoUpdater.StartIfInstalledBuild(_stagedUpdateOffers.OfferStagedUpdateToUser);
        // An update already staged when the updater starts is offered here directly. For a build
        // that is not installed, _autoUpdater is null and nothing is offered.
        var updateFoundAtStartup = _autoUpdater?.StagedUpdate;
        if (updateFoundAtStartup is not null)
        {
            _stagedUpdateOffers.OfferStagedUpdateToUser(updateFoundAtStartup);
        }
        _stagedUpdateOffers.ConfirmUpdateIfThisIsThePostUpdateLaunch();

        // Only these four desktop events trigger a redraw, and each one just posts a refresh.
        _desktopEventSubscription = EventBus.Current.Subscribe()
            .For<DesktopEvent.BecameCurrent>(_ => RefreshOnUiThread())
            .For<DesktopEvent.Created>(_ => RefreshOnUiThread())
            .For<DesktopEvent.Destroyed>(_ => RefreshOnUiThread())
            .For<DesktopEvent.Reordered>(_ => RefreshOnUiThread());

        _supervisor.WorkerLaunched += OnWorkerLaunched;
        _supervisor.FailedModeEntered += OnFailedModeEntered;

        // The first draw uses the shape from settings and the desktop that is current now.
        RefreshIcon();
    }

    private void OpenAbout()
    {
        // The About window gets a check-now action only when an updater exists, and null
        // otherwise.
        _aboutWindow.ShowOrBringToForeground(() => new AboutWindow(
            _autoUpdater is null ? null : _autoUpdater.CheckNowAsync,
            EntitlementWording.AboutStatusLine(_entitlement),
            OpenLicense));
    }

    private void OpenLicense()
    {
        _licenseWindow.ShowOrBringToForeground(() => new LicenseWindow(_entitlement));
    }

    private void OpenReportProblem()
    {
        _reportProblemWindow.ShowOrBringToForeground(() => new ReportProblemWindow());
    }

    private void OpenSettings()
    {
        // Settings are loaded on every call, even when the window is already open and the new
        // snapshot goes unused. The save callback writes this same snapshot object and then
        // restarts the worker. The last callback only restarts the worker.
        var settingsSnapshot = SettingsStore.Load();
        _settingsWindow.ShowOrBringToForeground(() => new SettingsWindow(
            settingsSnapshot,
            _supervisor.HotkeyInterceptionSuspension,
            DesktopBackgroundsSeed.FromSavedConfiguration(_desktops, _supervisor.MachineBackground),
            SavedDesktopConfiguration.Persist,
            new ProfileLibrary(),
            () =>
            {
                SettingsStore.Save(settingsSnapshot);
                _supervisor.RequestWorkerRestart();
            },
            _supervisor.RequestWorkerRestart));
    }

    private void OnWorkerLaunched()
    {
        // Re-read the shape this worker was just launched with, so the icon tracks the live grid.
        var shape = ShapeFromSettings();
        // The shape is read before posting, on the thread that raised the event, and applied on
        // the UI thread.
        _uiThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }
            // A launch ends any failed state: the restart item is withdrawn and the icon redrawn
            // with the new shape.
            _workerFailed = false;
            _icon.WithdrawWorkerRestart();
            _shape = shape;
            RefreshIcon();
        });
    }

    private void OnFailedModeEntered()
    {
        _uiThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set before RefreshIcon so that the error image is drawn. After that the
            // menu gets a restart item and the user sees a notice.
            _workerFailed = true;
            RefreshIcon();
            _icon.OfferWorkerRestart(_supervisor.RequestWorkerRestart);
            Notice.Show("Quaviren", "Quaviren's worker stopped and couldn't restart. Quaviren is still running — use Restart Worker in its tray menu to try again.");
        });
    }

    private void RefreshOnUiThread()
    {
        _uiThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }
            RefreshIcon();
        });
    }

    private void RefreshIcon()
    {
        // The error state takes precedence over the grid and the current desktop.
        if (_workerFailed)
        {
            _icon.ShowError();
            return;
        }

        _icon.Show(_shape, _desktops.IndexOf(_desktops.CurrentDesktopId()));
    }

    private static GridShape ShapeFromSettings()
    {
        var settings = SettingsStore.Load();
        return new GridShape(settings.Rows, settings.Columns);
    }

    public void Dispose()
    {
        // The flag is set first so that callbacks already posted do nothing. Then events and the
        // updater are released, the windows closed, and the icon disposed last.
        _disposed = true;
        _supervisor.WorkerLaunched -= OnWorkerLaunched;
        _supervisor.FailedModeEntered -= OnFailedModeEntered;
        _desktopEventSubscription.Dispose();
        _autoUpdater?.Dispose();
        _stagedUpdateOffers.Dispose();
        _settingsWindow.Close();
        _aboutWindow.Close();
        _licenseWindow.Close();
        _reportProblemWindow.Close();
        _icon.Dispose();
    }
}
