using Avalonia.Threading;
using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Composition.Mirrors;
using Quaviren.Composition.Wallpapers;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Grid.Configuration;
using Quaviren.Desktops.Windows;
using Quaviren.Diagnostics;
using Quaviren.Foundation;
using Quaviren.Geometry;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Input.Hotkeys;
using Quaviren.Overlay;
using Quaviren.Settings;
using Quaviren.Settings.Editor;
using Quaviren.Shell.Tray;
using Quaviren.SwitchAnimation;
using Quaviren.Updating;
using Quaviren.WindowManagement;
using Quaviren.Windowing;
using Quaviren.WallpaperRendering;
using System.Linq;

namespace Quaviren.Shell;

/// <summary>
/// Owns every long-lived piece of the running app and tears them down in Dispose. A display change,
/// an external configuration change or applied settings never patch state in place; they call the
/// restart callback so a fresh shell is built.
/// </summary>
public sealed class AppShell : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<AppShell>();
    private readonly GlobalHotkeys _globalHotkeys = new();
    private readonly IDisposable _compositionDevice = App.InstallCompositionDevice();
    private readonly AppSettings _settings;
    private readonly Action<bool> _restart;
    private readonly Action _installUpdate;
    private readonly DisplayChangeWatcher _displayChanges = new();
    private readonly DesktopBackgroundChangeWatcher _backgroundChanges = new();
    private readonly ForeignWallpaperPainterWatcher _foreignWallpaperPainters = new();
    private readonly Dispatcher _dispatcher = Dispatcher.UIThread;
    private readonly ConfiguredGridShape _shape;
    private readonly IDisposable _appApartment;
    private readonly ForegroundActivator _foregroundActivator;
    private readonly DesktopGrid _desktops;
    private readonly CompositionContentFactory _contentFactory;
    private readonly DesktopMonitorMirrorCache _cache;
    private readonly OverlayHub _overlays;
    private readonly TrayIcon _tray;
    private readonly AutoUpdater? _autoUpdater;
    private DesktopPan? _pan;
    private RenderedWallpaper? _wallpaper;
    private DispatcherTimer? _taskbarCaptureDebounce;
    private SettingsWindow? _settingsWindow;
    private AboutWindow? _aboutWindow;
    private Avalonia.Controls.Window? _updateNudge;
    private AltWinWindowGestures? _altWinWindowGestures;
    private bool _restarting;
    private bool _shuttingDown;

    /// <summary>
    /// Handlers are attached only after every collaborator exists, so an early event cannot reach a
    /// half-built shell. Prewarm is posted at background priority so startup does not wait on
    /// mirror and wallpaper warming.
    /// </summary>
    public AppShell(AppSettings settings, Action<bool> restart, Action installUpdate, bool showConfigResetNotice)
    {
        _settings = settings;
        _restart = restart;
        _installUpdate = installUpdate;
        _shape = new ConfiguredGridShape(ShapeFromSettings());
        _appApartment = App.InstallApartmentThread();
        _foregroundActivator = new ForegroundActivator();
        _desktops = new DesktopGrid(_shape, _settings.QuavirenManagesDesktopBackgrounds, _foregroundActivator,
            VirtualDesktopCapabilities.ForThisMachine());
        _contentFactory = new CompositionContentFactory(App.CompositionDevice);
        _cache = new DesktopMonitorMirrorCache(_contentFactory);
        _overlays = new OverlayHub(_globalHotkeys, _cache, _desktops, _settings, RepaintRenderedWallpaper);
        _tray = new TrayIcon(OpenSettings, ShutdownApplication, OpenAbout, ToggleStitchedGrid);
        _desktops.CurrentChanged += OnCurrentDesktopChanged;
        _desktops.ConfigurationChangedExternally += OnConfigurationChangedExternally;
        _displayChanges.Changed += RestartFromScratch;
        _backgroundChanges.Changed += _desktops.RefreshMachineBackground;
        _desktops.MachineBackgroundChanged += RebuildOverlayAndRepaintForBackgroundChange;
        _foreignWallpaperPainters.Changed += OnForeignWallpaperPainterChanged;
        RefreshTrayIcon(_desktops.CurrentIndex());
        RegisterGlobalHotkeys();
        ApplyAltWinWindowGesturesSetting();
        // Null outside installed builds, so every later use goes through a null check.
        _autoUpdater = AutoUpdater.StartIfInstalledBuild(OnUpdateStagedDuringSession);
        // An update staged by an earlier session is offered right away instead of waiting for the
        // next check.
        OfferAlreadyStagedUpdate();
        ConfirmUpdateIfThisIsThePostUpdateLaunch();
        SchedulePrewarm();
        if (showConfigResetNotice)
        {
            ShowConfigResetNotice();
        }
    }

    private void ShowConfigResetNotice()
    {
        _dispatcher.Post(() => Notice.Show("Quaviren",
            "Quaviren manages your virtual desktops — their number, names, and wallpapers — so a change you made to them outside Quaviren was put back.\n\nTo change them, use Quaviren's settings."));
    }

    private void OnUpdateStagedDuringSession(PendingUpdate update)
    {
        OfferStagedUpdateToUser(update);
    }

    private void OfferAlreadyStagedUpdate()
    {
        if (_autoUpdater?.StagedUpdate is { } update)
        {
            OfferStagedUpdateToUser(update);
        }
    }

    /// <summary>
    /// The staged callback runs on the update loop's thread, so the tray and the nudge are touched
    /// only inside a UI-thread post. The post can run after Dispose has begun, hence the
    /// _shuttingDown check.
    /// </summary>
    private void OfferStagedUpdateToUser(PendingUpdate update)
    {
        _dispatcher.Post(() =>
        {
            if (_shuttingDown) return;
            _tray.OfferUpdate(update.Version, _installUpdate);
            NudgeThatUpdateIsReady(update);
        });
    }

    /// <summary>
    /// Only one nudge is kept open; a newer staged update replaces the older prompt.
    /// </summary>
    private void NudgeThatUpdateIsReady(PendingUpdate update)
    {
        _updateNudge?.Close();
        var nudge = Notice.Ask("Quaviren update", $"Quaviren {update.Version} is ready to install.",
            "Install now", _installUpdate);
        // The reference check keeps a late Closed from an already replaced nudge from clearing the
        // newer one.
        nudge.Closed += (_, _) =>
        {
            if (ReferenceEquals(_updateNudge, nudge))
            {
                _updateNudge = null;
            }
        };
        _updateNudge = nudge;
    }

    private void ConfirmUpdateIfThisIsThePostUpdateLaunch()
    {
        if (!AutoUpdater.ThisIsAnInstalledBuild)
        {
            return;
        }
        // The recorded version is taken, not just read, so the notice shows once per applied
        // update.
        var applied = new AppliedUpdateNotice().TakeRecordedVersion();
        if (applied is not null)
        {
            _dispatcher.Post(() =>
            {
                if (!_shuttingDown)
                {
                    Notice.ShowTransient("Quaviren", $"Quaviren was updated to {applied}.");
                }
            });
        }
    }

    private static void ShutdownApplication()
    {
        ((Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!).Shutdown();
    }

    /// <summary>
    /// Runs on every settings application, so an existing gestures instance is kept rather than
    /// hooked a second time.
    /// </summary>
    private void ApplyAltWinWindowGesturesSetting()
    {
        if (_settings.ControlWindowsWithAltWinMouse && _altWinWindowGestures is null)
        {
            // Gestures are passed a check rather than a snapshot, so they see whether an overlay
            // or pan is on screen at the moment of use.
            _altWinWindowGestures = new AltWinWindowGestures(() => RealDesktopIsOnScreen);
        }
        else if (!_settings.ControlWindowsWithAltWinMouse)
        {
            _altWinWindowGestures?.Dispose();
            _altWinWindowGestures = null;
        }
    }

    private GridShape ShapeFromSettings()
    {
        return new GridShape(_settings.Rows, _settings.Columns);
    }

    private void RestartFromScratch()
    {
        RestartFromScratch(showResetNotice: false);
    }

    /// <summary>
    /// Display changes can fire several notifications in a row. The first starts the restart and
    /// the rest are dropped, since _restarting is never reset on this instance.
    /// </summary>
    private void RestartFromScratch(bool showResetNotice)
    {
        if (_restarting)
        {
            Log.Debug("Restart already in progress; ignoring a duplicate change notification.", "RestartFromScratch");
            return;
        }
        _restarting = true;
        Log.Info($"Restarting from scratch (reset notice: {showResetNotice}, remote session: {RemoteDesktopSession.IsActive}).", "RestartFromScratch");
        _restart(showResetNotice);
    }

    private void DiscardOverlayBuiltForOldBackground()
    {
        _overlays.Invalidate();
    }

    /// <summary>
    /// Raised from the background watcher, so the work is marshalled to the UI thread. The old
    /// overlay is discarded before repainting so nothing is drawn with the previous background.
    /// </summary>
    private void RebuildOverlayAndRepaintForBackgroundChange()
    {
        _dispatcher.Post(() =>
        {
            if (_shuttingDown) return;
            DiscardOverlayBuiltForOldBackground();
            RepaintRenderedWallpaper();
            PrewarmWallpaperBackgrounds();
        });
    }

    private void SchedulePrewarm()
    {
        _dispatcher.Post(Prewarm, DispatcherPriority.Background);
    }

    private void Prewarm()
    {
        if (_shuttingDown)
        {
            return;
        }
        WarmMirrors();
        _overlays.Prewarm();
        // Created lazily here and not in the constructor. Until this runs, Switch and MoveWindow
        // take the instant path because _pan is null.
        _pan ??= new DesktopPan(_cache, _desktops, _globalHotkeys);
        _pan.Prewarm();
        ReconcileRenderedWallpaper();
        HoldWindowsWallpaperUniformIfManaging();
        PrewarmWallpaperBackgrounds();
    }

    /// <summary>
    /// Rendering is wanted only while Quaviren manages backgrounds and no foreign painter holds
    /// the wallpaper layer. Otherwise any existing renderer is disposed.
    /// </summary>
    private void ReconcileRenderedWallpaper()
    {
        var wants = _settings.QuavirenManagesDesktopBackgrounds
                    && !WallpaperLayer.Current().HasForeignPainter;
        if (wants && _wallpaper is null)
        {
            _wallpaper = new RenderedWallpaper(_contentFactory, VirtualScreen.Current(), CurrentBackground());
        }
        else if (!wants)
        {
            _wallpaper?.Dispose();
            _wallpaper = null;
        }
    }

    /// <summary>
    /// The Windows wallpaper is neutralized only when something else draws the visible background:
    /// a live rendered wallpaper or a foreign painter. Otherwise the Windows wallpaper is all that
    /// shows.
    /// </summary>
    private void HoldWindowsWallpaperUniformIfManaging()
    {
        if (_settings.QuavirenManagesDesktopBackgrounds)
        {
            var rendererOwnsBackground = _wallpaper?.IsLive == true
                                        || WallpaperLayer.Current().HasForeignPainter;
            if (rendererOwnsBackground)
            {
                _desktops.NeutralizeWindowsWallpaper();
            }
        }
    }

    private void OnForeignWallpaperPainterChanged()
    {
        ReconcileRenderedWallpaper();
        DiscardOverlayBuiltForOldBackground();
        RepaintRenderedWallpaper();
    }

    private DesktopBackground CurrentBackground()
    {
        // Single throws unless exactly one desktop is marked current.
        return _desktops.Desktops.Single(it => it.IsCurrent).Background;
    }

    private void RepaintRenderedWallpaper()
    {
        _wallpaper?.Show(CurrentBackground());
    }

    private void PrewarmWallpaperBackgrounds()
    {
        var screen = VirtualScreen.Current();
        var allPlans = _desktops.Desktops
            .SelectMany(it => WallpaperScene.PlansFor(it.Background, screen))
            .ToList();
        _contentFactory.PrewarmWallpaperSurfaces(allPlans);
    }

    private void WarmMirrors()
    {
        var screen = VirtualScreen.Current();
        var monitors = _desktops.Desktops
            .SelectMany(desktop => desktop.Monitors)
            .ToList();
        _cache.Warm(monitors, screen.Bounds);
    }

    private void OnCurrentDesktopChanged(int activeIndex)
    {
        _dispatcher.Post(() =>
        {
            if (_shuttingDown)
            {
                return;
            }
            RefreshTrayIcon(activeIndex);
            ScheduleCurrentTaskbarCapture();
            RepaintRenderedWallpaper();
        });
    }

    /// <summary>
    /// Rapid switches restart a 200 ms timer, so only the desktop settled on is captured. For
    /// example, three switches 100 ms apart capture once, 200 ms after the last one.
    /// </summary>
    private void ScheduleCurrentTaskbarCapture()
    {
        _taskbarCaptureDebounce?.Stop();
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _taskbarCaptureDebounce = debounce;
        debounce.Tick += (_, _) =>
        {
            debounce.Stop();
            // Capture is skipped while an overlay or pan animation covers the real desktop,
            // because it would record the wrong picture.
            if (RealDesktopIsOnScreen)
            {
                _desktops.CaptureCurrentTaskbar();
            }
        };
        debounce.Start();
    }

    /// <summary>
    /// True only when no overlay is visible and no pan is gliding. A pan not yet created counts as
    /// not gliding.
    /// </summary>
    private bool RealDesktopIsOnScreen => !_overlays.AnyVisible && _pan?.IsGliding != true;

    private void RefreshTrayIcon(int activeIndex)
    {
        _tray.Show(_shape.Current, activeIndex);
    }

    private void OnConfigurationChangedExternally()
    {
        RestartFromScratch(showResetNotice: true);
    }

    private void RegisterGlobalHotkeys()
    {
        _globalHotkeys.Register(_settings.SwitchLeft, GlobalHotkeyGroup.DesktopSwitching, () => Switch(Direction.Left));
        _globalHotkeys.Register(_settings.SwitchRight, GlobalHotkeyGroup.DesktopSwitching, () => Switch(Direction.Right));
        _globalHotkeys.Register(_settings.SwitchUp, GlobalHotkeyGroup.DesktopSwitching, () => Switch(Direction.Up));
        _globalHotkeys.Register(_settings.SwitchDown, GlobalHotkeyGroup.DesktopSwitching, () => Switch(Direction.Down));
        _globalHotkeys.Register(_settings.MoveLeft, GlobalHotkeyGroup.WindowMoving, () => MoveWindow(Direction.Left));
        _globalHotkeys.Register(_settings.MoveRight, GlobalHotkeyGroup.WindowMoving, () => MoveWindow(Direction.Right));
        _globalHotkeys.Register(_settings.MoveUp, GlobalHotkeyGroup.WindowMoving, () => MoveWindow(Direction.Up));
        _globalHotkeys.Register(_settings.MoveDown, GlobalHotkeyGroup.WindowMoving, () => MoveWindow(Direction.Down));
        _globalHotkeys.Register(_settings.ToggleGrid, GlobalHotkeyGroup.StitchedGridToggle, ToggleStitchedGrid);
        _globalHotkeys.Register(_settings.ToggleGridPerMonitor, GlobalHotkeyGroup.PerMonitorGridToggle, TogglePerMonitorGrid);
    }

    private void ToggleStitchedGrid()
    {
        CaptureCurrentTaskbarBeforeShowingOverlay();
        _overlays.ToggleStitched();
    }

    private void TogglePerMonitorGrid()
    {
        CaptureCurrentTaskbarBeforeShowingOverlay();
        _overlays.TogglePerMonitor();
    }

    /// <summary>
    /// The taskbar is captured only while the real desktop still shows. Once an overlay is up, a
    /// capture would record the overlay.
    /// </summary>
    private void CaptureCurrentTaskbarBeforeShowingOverlay()
    {
        if (!_overlays.AnyVisible)
        {
            _desktops.CaptureCurrentTaskbar();
        }
    }

    private static bool PremiumFeaturesActive => true;

    /// <summary>
    /// Only one settings window is open at a time; a second request brings the existing one to the
    /// front.
    /// </summary>
    private void OpenSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.BringToFront();
            return;
        }
        _settingsWindow = new SettingsWindow(_settings, _globalHotkeys, _desktops, ApplySettings, PremiumFeaturesActive);
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.BringToFront();
    }

    private void OpenAbout()
    {
        if (_aboutWindow is not null)
        {
            _aboutWindow.BringToFront();
            return;
        }
        // Without an updater, the About window gets no check-now action.
        Func<Task<PendingUpdate?>>? checkNow = _autoUpdater is null ? null : _autoUpdater.CheckNowAsync;
        _aboutWindow = new AboutWindow(checkNow);
        _aboutWindow.Closed += (_, _) => _aboutWindow = null;
        _aboutWindow.Show();
        _aboutWindow.BringToFront();
    }

    /// <summary>
    /// Settings are saved first so the restarted shell reads the new values.
    /// </summary>
    private void ApplySettings()
    {
        SettingsStore.Save(_settings);
        RestartFromScratch();
    }

    /// <summary>
    /// The animated path applies only when a pan exists and no overlay is open; in all other cases
    /// the switch is instant. The pan steers the switch itself, so no neighbor is looked up here.
    /// </summary>
    private void Switch(Direction direction)
    {
        if (_settings.AnimateDesktopSwitch && _settings.AnimationsEnabled && _pan is { } panFlip && !_overlays.AnyVisible)
        {
            panFlip.Steer(direction, _settings.WrapAround);
            return;
        }
        var target = _desktops.NeighborOfCurrent(direction, _settings.WrapAround);
        if (target is not null)
        {
            SwitchToDesktop(target);
        }
    }

    private void SwitchToDesktop(Desktop target)
    {
        target.SwitchTo(DesktopSwitchBehavior.Default);
        RepaintRenderedWallpaper();
    }

    private void MoveWindow(Direction direction)
    {
        var window = _desktops.ForegroundWindowToMove();
        if (window is null)
        {
            return;
        }
        if (_settings.AnimateWindowMove && _settings.AnimationsEnabled && _pan is { } panCarry && !_overlays.AnyVisible)
        {
            panCarry.Carry(window, direction, _settings.WrapAround);
            return;
        }
        MoveWindowInstantly(window, direction);
    }

    /// <summary>
    /// The window is moved before switching, so it is already on the target desktop when that
    /// desktop shows. It is raised last so it keeps focus there.
    /// </summary>
    private void MoveWindowInstantly(ManagedWindow window, Direction direction)
    {
        var target = _desktops.NeighborOfCurrent(direction, _settings.WrapAround);
        if (target is null)
        {
            return;
        }
        target.MoveHere(window);
        SwitchToDesktop(target);
        window.BringToForeground();
    }

    /// <summary>
    /// _shuttingDown is set first so UI-thread posts still queued become no-ops. Handlers are
    /// detached before their sources are disposed. The composition device goes after everything
    /// that draws through it, and the apartment thread goes last.
    /// </summary>
    public void Dispose()
    {
        _shuttingDown = true;
        _displayChanges.Changed -= RestartFromScratch;
        _desktops.CurrentChanged -= OnCurrentDesktopChanged;
        _desktops.ConfigurationChangedExternally -= OnConfigurationChangedExternally;
        _desktops.MachineBackgroundChanged -= RebuildOverlayAndRepaintForBackgroundChange;
        _foreignWallpaperPainters.Changed -= OnForeignWallpaperPainterChanged;
        _taskbarCaptureDebounce?.Stop();
        Teardown("auto-updater", () => _autoUpdater?.Dispose());
        Teardown("display-change watcher", _displayChanges.Dispose);
        Teardown("background-change watcher", _backgroundChanges.Dispose);
        Teardown("foreign-wallpaper-painter watcher", _foreignWallpaperPainters.Dispose);
        Teardown("desktops", _desktops.Dispose);
        Teardown("tray icon", _tray.Dispose);
        Teardown("update nudge", () => _updateNudge?.Close());
        Teardown("settings window", () => _settingsWindow?.Close());
        Teardown("switch animator", () => _pan?.Dispose());
        Teardown("Alt+Win window gestures", () => _altWinWindowGestures?.Dispose());
        Teardown("rendered wallpaper", () => _wallpaper?.Dispose());
        Teardown("overlays", _overlays.Dispose);
        Teardown("mirror cache", _cache.Dispose);
        Teardown("composition content", _contentFactory.Dispose);
        Teardown("composition device", _compositionDevice.Dispose);
        Teardown("global hotkeys", _globalHotkeys.Dispose);
        Teardown("foreground activator", _foregroundActivator.Dispose);
        Teardown("apartment thread", _appApartment.Dispose);
    }

    /// <summary>
    /// Times each teardown step and logs it at debug level. An exception from dispose is not
    /// caught, so later steps are skipped.
    /// </summary>
    private static void Teardown(string component, Action dispose)
    {
        var startedAt = TimingMark.Now;
        dispose();
        Log.Debug($"tore down {component} ({startedAt.Elapsed.TotalMilliseconds:F0}ms)", "Teardown");
    }
}
