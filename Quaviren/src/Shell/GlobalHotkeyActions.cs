/*
 * Turns global hotkeys into desktop switches, window moves and grid toggles. The constructor
 * registers all ten chords from the settings, read once at that point. Switches and moves take the
 * animated pan when animation settings allow it, no grid is visible, and PrewarmPan has created
 * the pan. Otherwise they act at once through the desktop grid and repaint the wallpaper. Each
 * outcome publishes an analytics event, except the paths handed to the pan, which report nothing
 * from here.
 */
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry;                  // ← for WindowRegistry
using Quaviren.Desktops;
using Quaviren.Desktops.Grid;
using Quaviren.Geometry;
using Quaviren.Input.Hotkeys;
using Quaviren.Overlay;
using Quaviren.Settings;
using Quaviren.SwitchAnimation;
using Quaviren.Telemetry.Analytics;
using Quaviren.Telemetry.Analytics.Events.Implementation;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using System;
using VorticeEX.DirectCompositionEX;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.WallpaperRendering;
namespace Quaviren.Shell
{
    // External commands funnelled into one verb each.
    internal sealed class GlobalHotkeyActions : IDisposable
    {
        private readonly AppSettings _settings;
        private readonly GlobalHotkeys _globalHotkeys;
        private readonly DesktopGrid _desktops;
        private readonly OverlaysControllerHub _overlaysControllerHub;
        private readonly DesktopMonitorMirrorCache _cache;
        private readonly RenderedWallpaperReconciler _wallpaperReconciler;
        private readonly CurrentTaskbarCapturePolicy _taskbarCapture;
        private readonly VirtualScreen _virtualScreen;
        private readonly CompositionDevice _compositionDevice;
        private readonly WallpaperLayer _wallpaperLayer;
        private readonly WindowRegistry _windowRegistry;
        private readonly AnalyticsEventBus _analyticsEventBus;
        private readonly IUiThread _uiThread;
        /// <summary>
        /// Null until PrewarmPan runs; while it is null, every switch and move takes the instant
        /// path.
        /// </summary>
        private DesktopPan? _pan;




        public GlobalHotkeyActions(AppSettings settings, GlobalHotkeys globalHotkeys, AnalyticsEventBus analyticsEventBus, DesktopGrid desktops, OverlaysControllerHub overlaysControllerHub, DesktopMonitorMirrorCache cache, RenderedWallpaperReconciler wallpaperReconciler, CurrentTaskbarCapturePolicy taskbarCapture, VirtualScreen virtualScreen, CompositionDevice compositionDevice,
            WallpaperLayer wallpaperLayer,
            WindowRegistry windowRegistry, IUiThread uiThread)
        {
            _uiThread = uiThread;
            _compositionDevice = compositionDevice;
            _wallpaperLayer = wallpaperLayer;
            _windowRegistry = windowRegistry;
            _analyticsEventBus = analyticsEventBus;
            _settings = settings;
            _globalHotkeys = globalHotkeys;
            _desktops = desktops;
            _overlaysControllerHub = overlaysControllerHub;
            _cache = cache;
            _wallpaperReconciler = wallpaperReconciler;
            _taskbarCapture = taskbarCapture;
            _virtualScreen = virtualScreen;

            // Chords are read from settings only here, so later changes to those settings are not
            // seen by this class.
            RegisterChordBindings();
        }

        private void RegisterChordBindings()
        {
            void RegisterSwitch(KeyChord chord, Direction direction)
            {
                _globalHotkeys.Register(chord, GlobalHotkeyGroup.DesktopSwitching,
                    new AnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver.CarryingNoWindow(direction),
                    () => Switch(direction));
            }

            void RegisterMove(KeyChord chord, Direction direction)
            {
                _globalHotkeys.Register(chord, GlobalHotkeyGroup.WindowMoving,
                    new AnalyticsEvent.HotkeyPressed.SwitchOneDesktopOver.CarryingForegroundWindow(direction),
                    () => MoveWindow(direction));
            }

            RegisterSwitch(_settings.SwitchLeft, Direction.Left);
            RegisterSwitch(_settings.SwitchRight, Direction.Right);
            RegisterSwitch(_settings.SwitchUp, Direction.Up);
            RegisterSwitch(_settings.SwitchDown, Direction.Down);

            RegisterMove(_settings.MoveLeft, Direction.Left);
            RegisterMove(_settings.MoveRight, Direction.Right);
            RegisterMove(_settings.MoveUp, Direction.Up);
            RegisterMove(_settings.MoveDown, Direction.Down);

            _globalHotkeys.Register(_settings.ToggleGrid, GlobalHotkeyGroup.StitchedGridToggle,
                new AnalyticsEvent.HotkeyPressed.ToggleGrid.Stitched(), ToggleStitchedGrid);

            _globalHotkeys.Register(_settings.ToggleGridPerMonitor, GlobalHotkeyGroup.PerMonitorGridToggle,
                new AnalyticsEvent.HotkeyPressed.ToggleGrid.PerMonitor(), TogglePerMonitorGrid);
        }

        public void PrewarmPan()
        {
            // Created only on the first call; later calls reuse the same pan and call Prewarm on
            // it again.
            _pan ??= new DesktopPan(_cache, _desktops, _globalHotkeys,
                _settings, _virtualScreen, _compositionDevice, _wallpaperLayer, _windowRegistry, _analyticsEventBus, _uiThread);
            _pan.Prewarm();
        }

        /// <summary>
        /// False while no pan has been created.
        /// </summary>
        public bool SwitchSlideCoversScreen => _pan?.IsGliding == true;

        public void ToggleStitchedGrid()
        {
            // The capture is started before the toggle, while the grid's visibility still reflects
            // the state before this press.
            _taskbarCapture.CaptureBeforeOverlayShows();
            _overlaysControllerHub.ToggleStitched();
        }

        private void TogglePerMonitorGrid()
        {
            _taskbarCapture.CaptureBeforeOverlayShows();
            _overlaysControllerHub.TogglePerMonitor();
        }

        private void Switch(Direction direction)
        {
            if (_settings.AnimateDesktopSwitch)
            {
                // The pan handles wrapping and the neighbour lookup itself, so this path returns
                // without publishing an analytics event.
                if (PanReadyToGlide is { } pan)
                {
                    pan.Steer(direction, _settings.WrapAround);
                    return;
                }
            }

            // Null when there is no neighbour in that direction, for example at a grid edge with
            // WrapAround off.
            Desktop? target = _desktops.NeighborOfCurrent(direction, _settings.WrapAround);

            if (target is not null)
            {
                SwitchToDesktop(target);
                _analyticsEventBus.Publish(
                    new AnalyticsEvent.DesktopSwitch.CompletedWithoutGlide());
                return;
            }
            _analyticsEventBus.Publish(new AnalyticsEvent.DesktopSwitch.RequestToSwitchToDesktopOutsideGridAborted());
        }

        private void MoveWindow(Direction direction)
        {
            // A move pressed during a glide always extends the current carry, whatever
            // AnimateWindowMove says and whether or not a grid is showing.
            if (_pan is { IsGliding: true } pan)
            {
                pan.ExtendCarry(direction);
                return;
            }

            // Null means there is no foreground group to move, so only the NothingToMove event is
            // published.
            if (_desktops.ForegroundGroupToMove() is not { } group)
            {
                _analyticsEventBus.Publish(new AnalyticsEvent.WindowMove.NothingToMove());
                return;
            }

            if (_settings.AnimateWindowMove && PanReadyToGlide is { } glideReady)
            {
                glideReady.StartCarry(group, direction, _settings.WrapAround);
                return;
            }

            MoveGroupInstantly(group, direction);
        }

        /// <summary>
        /// Yields the pan only when animations are on and no grid is visible; it is still null if
        /// PrewarmPan has not run.
        /// </summary>
        private DesktopPan? PanReadyToGlide =>
            _settings.AnimationsEnabled && !_overlaysControllerHub.IsAnyGridVisible ? _pan : null;

        private void SwitchToDesktop(Desktop target)
        {
            target.SwitchTo(DesktopSwitchBehavior.Default);
            // The wallpaper is repainted after the switch so it matches the new current desktop.
            _wallpaperReconciler.Repaint();
        }

        private void MoveGroupInstantly(ForegroundWindowGroup group, Direction direction)
        {
            Desktop? target = _desktops.NeighborOfCurrent(direction, _settings.WrapAround);
            if (target is null)
            {
                _analyticsEventBus.Publish(new AnalyticsEvent.DesktopSwitch.RequestToSwitchToDesktopOutsideGridAborted());
                return;
            }

            // The windows are moved before the switch so they are already on the target when it
            // becomes current, and their root owner is then brought forward there.
            target.MoveHere(group.Windows);
            SwitchToDesktop(target);
            group.RootOwner.StartBringToForeground();
            _analyticsEventBus.Publish(new AnalyticsEvent.WindowMove.Instant());
        }

        public void Dispose()
        {
            // Only the pan is disposed here; it is the one object this class creates itself.
            _pan?.Dispose();
        }
    }
}
