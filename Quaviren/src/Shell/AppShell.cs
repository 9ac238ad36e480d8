using Compze.DependencyInjection.Abstractions;
using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Threading;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Diagnostics;
using Quaviren.Events;
using Quaviren.Input.Hotkeys;
using Quaviren.Overlay;
using Quaviren.Settings;
using Quaviren.WindowManagement;
using Quaviren.WallpaperRendering;
using Quaviren.WindowsSubstrate.Abstractions.Events.Windows;

namespace Quaviren.Shell;

/// <summary>
/// The application root: holds every long-lived piece of the running worker and tears them down in
/// Dispose. Everything it holds arrives built from the container, the hotkeys already bound; it adds
/// the window gestures the settings ask for and warms the mirrors, overlays, pan and wallpaper in the
/// background once the UI is idle.
/// </summary>
internal sealed class AppShell : IApplicationRoot, IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<AppShell>();
    private readonly GlobalHotkeys _globalHotkeys;
    private readonly AppSettings _settings;
    private readonly DesktopGrid _desktops;
    private readonly ForegroundSeizer _foregroundSeizer;
    private readonly CompositionContentFactory _contentFactory;
    private readonly DesktopMonitorMirrorCache _cache;
    private readonly RenderedWallpaperReconciler _wallpaperReconciler;
    private readonly IWinEventReportPublisher _windowEventPublisher;
    private readonly EventBus _eventBus;
    private readonly OverlaysControllerHub _overlays;
    private readonly CurrentTaskbarCapturePolicy _taskbarCapture;
    private readonly GlobalHotkeyActions _hotkeyActions;
    private readonly IUiThread _uiThread;
    private readonly AltWinWindowGestures? _altWinWindowGestures;
    private readonly CtrlWinWindowGestures? _ctrlWinWindowGestures;
    private bool _shuttingDown;

    /// <summary>
    /// The window gestures are resolved only when the settings turn them on, so their mouse hooks
    /// exist only then. Prewarm is posted at background priority so startup does not wait on mirror
    /// and wallpaper warming.
    /// </summary>
    public AppShell(
        IServiceResolver<AltWinWindowGestures> altWinWindowGestures,
        IServiceResolver<CtrlWinWindowGestures> ctrlWinWindowGestures,
        AppSettings settings,
        DesktopGrid desktops,
        ForegroundSeizer foregroundSeizer,
        GlobalHotkeys globalHotkeys,
        CompositionContentFactory contentFactory,
        DesktopMonitorMirrorCache cache,
        RenderedWallpaperReconciler wallpaperReconciler,
        IWinEventReportPublisher windowEventPublisher,
        EventBus eventBus,
        OverlaysControllerHub overlays,
        CurrentTaskbarCapturePolicy taskbarCapture,
        GlobalHotkeyActions hotkeyActions,
        IUiThread uiThread)
    {
        _settings = settings;
        _desktops = desktops;
        _foregroundSeizer = foregroundSeizer;
        _globalHotkeys = globalHotkeys;
        _contentFactory = contentFactory;
        _cache = cache;
        _wallpaperReconciler = wallpaperReconciler;
        _windowEventPublisher = windowEventPublisher;
        _eventBus = eventBus;
        _overlays = overlays;
        _taskbarCapture = taskbarCapture;
        _hotkeyActions = hotkeyActions;
        _uiThread = uiThread;
        if (_settings.ControlWindowsWithAltWinMouse)
        {
            // Gestures check the desktop's visibility at the moment of use, so they see whether an
            // overlay or pan is on screen.
            _altWinWindowGestures = altWinWindowGestures.Resolve();
            _ctrlWinWindowGestures = ctrlWinWindowGestures.Resolve();
        }
        Log.Info($"Worker shell up: {_desktops.Shape.Rows}x{_desktops.Shape.Cols} grid, on desktop {_desktops.CurrentIndex() + 1}, " +
                 $"window gestures {(_settings.ControlWindowsWithAltWinMouse ? "on" : "off")}.");
        SchedulePrewarm();
    }

    private void SchedulePrewarm()
    {
        _uiThread.PostBackground(Prewarm);
    }

    private void Prewarm()
    {
        if (_shuttingDown)
        {
            return;
        }
        using var _ = Log.StartActivity("prewarm");
        _cache.Warm();
        _overlays.Prewarm();
        // Until this runs, switches and moves take the instant path because no pan exists yet.
        _hotkeyActions.PrewarmPan();
        _wallpaperReconciler.Prewarm();
    }

    /// <summary>
    /// _shuttingDown is set first so UI-thread posts still queued become no-ops. Everything else the
    /// shell holds is the container's, which disposes it after the shell, in the reverse of the order
    /// it was built: what draws goes before what it draws with, input before the hook thread.
    /// </summary>
    public void Dispose()
    {
        if (_shuttingDown) return;
        _shuttingDown = true;
        Teardown("Alt+Win window gestures", () => _altWinWindowGestures?.Dispose());
        Teardown("Ctrl+Win window gestures", () => _ctrlWinWindowGestures?.Dispose());
        // Window events stop before the graph that listens to them comes down.
        Teardown("window event reports", _windowEventPublisher.Shutdown);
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
