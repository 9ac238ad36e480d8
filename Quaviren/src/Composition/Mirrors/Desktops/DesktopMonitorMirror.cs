namespace Quaviren.Composition.Mirrors.Desktops;

using Quaviren.Composition.Mirrors.Desktops.Wallpaper;
using Quaviren.Composition.Mirrors.Windows;
using Quaviren.Composition.Mirrors.Windows.DropShadows;
using Quaviren.Composition.Wallpapers;
using Quaviren.Core.Windows.Registry;
using Quaviren.Desktops;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Events;
using Quaviren.Geometry;
using Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using VorticeEX.DirectCompositionEX;

    /// <summary>
    /// The cached mirror for one monitor on one desktop: its wallpaper, its taskbar and its windows, each in a visual of its own.
    /// </summary>
    public sealed class DesktopMonitorMirror : IDisposable
    {
        /// <summary>
        /// The region the mirror is laid out in; every layer is translated by the monitor's
        /// top-left within it, so Place must run before the layers are read as positioned.
        /// </summary>
        private ScreenRect _mirroredRegion;
        private readonly DesktopMonitor _desktopMonitor;
        private readonly WindowListMirror _windowListMirror;
        private readonly MirrorWallpaperLayer _wallpaperLayer;
        private readonly MirrorTaskbarLayer _taskbarLayer;

        /// <summary>
        /// The monitor this mirror shows.
        /// </summary>
        public Monitor Monitor => _desktopMonitor.Monitor;

        public Vortice.DirectComposition.IDCompositionVisual WindowsVisual => _windowListMirror.Visual;
        public Vortice.DirectComposition.IDCompositionVisual WallpaperVisual => _wallpaperLayer.Visual;
        public Vortice.DirectComposition.IDCompositionVisual TaskbarVisual => _taskbarLayer.Visual;

        /// <summary>
        /// Each mirror owns its own window list, wallpaper and taskbar visuals, and disposes all
        /// three.
        /// </summary>
        public DesktopMonitorMirror(
            CompositionContentFactory contentFactory,
            DesktopMonitor desktopMonitor,
            VirtualScreen virtualScreen,
            CompositionDevice compositionDevice,
            WindowRegistry windowRegistry,
            EventBus eventBus
        )
        {
            _desktopMonitor = desktopMonitor;

            // Window mirrors follow registry events from creation on, with measured drop shadows.
            _windowListMirror = WindowListMirror.LiveFromEvents(
                compositionDevice,
                windowRegistry,
                eventBus,
                    WindowDropShadowRendering.Measured
            );
            _wallpaperLayer = new MirrorWallpaperLayer(contentFactory, desktopMonitor, virtualScreen, compositionDevice);
            _taskbarLayer = new MirrorTaskbarLayer(desktopMonitor.Monitor, compositionDevice);
        }

        /// <summary>
        /// All three layers get the same translation, so they stay aligned over one monitor;
        /// calling again with a new region moves them together.
        /// </summary>
        public void Place(ScreenRect mirroredRegion)
        {
            _mirroredRegion = mirroredRegion;
            _windowListMirror.Visual.SetTransform(Position);
            _wallpaperLayer.Visual.SetTransform(Position);
            _taskbarLayer.Visual.SetTransform(Position);

            // Placing also shows the monitor's current taskbar and windows.
            ShowTaskbar(_desktopMonitor.Taskbar);
            // Windows are filtered to the monitor's bounds by the window list mirror.
            ShowWindows(_desktopMonitor.Windows);
        }

        public void ShowTaskbar(TaskbarCapture? taskbar)
        {
            _taskbarLayer.ShowTaskbar(taskbar);
        }

        /// <summary>
        /// A monitor whose top-left sits at (1920, 0) of a region starting at (0, 0) gives a
        /// translation of (1920, 0), assuming the conversion subtracts the region's origin.
        /// </summary>
        private Matrix3x2 Position
        {
            get
            {
                var topLeft = MirroredRegionConversions.ToMirroredRegionPoint(Monitor.Bounds.TopLeft, _mirroredRegion);
                return Matrix3x2.CreateTranslation((float)topLeft.Right, (float)topLeft.Down);
            }
        }

        /// <summary>
        /// WARNING: Keep order when doing layer manipulation
        /// </summary>
        public void ShowLiveWallpaper(ThirdPartyLiveWallpaper? wallpaper)
        {
            // z-order requirement: live wallpaper sits above the cached background. That insertion happens
            // inside the wallpaper layer, so asking for the same wallpaper state again is free
            _wallpaperLayer.ShowLiveWallpaper(wallpaper);
        }

        /// <summary>
        /// Replaces the shown windows with this list, clipped to this monitor.
        /// </summary>
        public void ShowWindows(IReadOnlyList<RegistryWindow> include)
        {
            _windowListMirror.Show(include, Monitor.Bounds);
        }

        /// <summary>
        /// WARNING: Keep order when doing layer manipulation
        /// </summary>
        public void ShowWallpaper(PerAxisScale scale)
        {
            _wallpaperLayer.ShowWallpaper(scale);
        }

        /// <summary>
        /// Null when the desktop has a colour and no image.
        /// </summary>
        public WallpaperPlan? WallpaperPlanAt(PerAxisScale scale)
        {
            return _wallpaperLayer.WallpaperPlanAt(scale);
        }

        /// <summary>
        /// Back to the empty state: no windows, no live wallpaper, and the windows visual back at offset zero
        /// </summary>
        public void GoIdle()
        {
            // The offsets are reset after clearing, so an idle mirror starts again at zero
            // whatever offset an animation left behind.
            _windowListMirror.Clear();
            _wallpaperLayer.GoIdle();
            _windowListMirror.Visual.SetOffsetX(0f);
            _windowListMirror.Visual.SetOffsetY(0f);
        }

        /// <summary>
        /// Disposing the holders also disposes the children they own.
        /// </summary>
        public void Dispose()
        {
            _wallpaperLayer.Dispose();
            _taskbarLayer.Dispose();
            _windowListMirror.Dispose();
        }
    }

    /// <summary>
    /// Session-scoped store of the mirrors, one per desktop and monitor, each created on first use
    /// </summary>
    public sealed class DesktopMonitorMirrorCache : IDisposable
    {
         /// <summary>
         /// Exposed so callers build content with the same factory the mirrors use.
         /// </summary>
         public CompositionContentFactory ContentFactory => _contentFactory;

        private readonly CompositionContentFactory _contentFactory;

        private readonly VirtualScreen _virtualScreen;

        private readonly CompositionDevice _compositionDevice;

        // The wallpaper layer is read for the live wallpaper currently on display
        private readonly DesktopGrid _desktopGrid;
        private readonly WallpaperLayer _wallpaperLayer;
        private readonly WindowRegistry _windowRegistry;
        private readonly EventBus _eventBus;

        // Keyed by desktop and monitor
        private readonly Dictionary<(DesktopId, Monitor), DesktopMonitorMirror> _mirrors = new();

        /// <summary>
        /// The mirrors are built lazily; nothing is created here.
        /// </summary>
        public DesktopMonitorMirrorCache(
            CompositionContentFactory contentFactory,
            VirtualScreen virtualScreen,
            DesktopGrid desktopGrid,
            CompositionDevice compositionDevice,
            WallpaperLayer wallpaperLayer,
            WindowRegistry windowRegistry,
            EventBus eventBus
        )
        {
            _windowRegistry = windowRegistry;
            _eventBus = eventBus;

            _contentFactory = contentFactory;
            _virtualScreen = virtualScreen;
            _desktopGrid = desktopGrid;
            _compositionDevice = compositionDevice;
            _wallpaperLayer = wallpaperLayer;
        }

        /// <summary>
        /// The mirror of the given desktop monitor, created on first request
        /// </summary>
        public DesktopMonitorMirror For(DesktopMonitor desktopMonitor)
        {
            // A monitor shown on several desktops gets one mirror per desktop.
            var key = (desktopMonitor.Desktop.Id, desktopMonitor.Monitor);
            // Creates, stores and returns in one step, so a second call with the same key returns
            // the same instance.
            if (!_mirrors.TryGetValue(key, out var existing)) return _mirrors[key] = new DesktopMonitorMirror(_contentFactory, desktopMonitor, _virtualScreen, _compositionDevice, _windowRegistry, _eventBus);

            return existing;
        }

        /// <summary>
        /// Creates and places a mirror for every monitor of every desktop within the virtual screen, shows the live wallpaper and commits,
        /// then sends every mirror idle and commits again
        /// </summary>
        public void Warm()
        {
            // Every monitor of every desktop in the grid, duplicates included; For returns the
            // cached mirror for a repeat.
            var displayedMonitors = _desktopGrid.Desktops.SelectMany(desktop => desktop.Monitors).ToList();

            // Read once, so every mirror starts from the same live wallpaper, or none.
            var liveWallpaper = _wallpaperLayer.Read().ForeignWallpaperOnDisplay;

            foreach (var monitor in displayedMonitors)
            {
                For(monitor).Place(_virtualScreen.Bounds);
                For(monitor).ShowLiveWallpaper(liveWallpaper);
            }

            // The first commit puts every mirror on screen once, so the composition resources
            // exist before idling.
            _compositionDevice.Commit();

            // Idling only clears windows and the live wallpaper; the static backdrop and taskbar
            // stay built.
            foreach (var monitor in displayedMonitors) For(monitor).GoIdle();
            _compositionDevice.Commit();
        }

        /// <summary>
        /// After this the dictionary is empty, and For creates fresh mirrors on the next request.
        /// </summary>
        private void Clear()
        {
            foreach (var mirror in _mirrors.Values) mirror.Dispose();
            _mirrors.Clear();
        }

        public void Dispose()
        {
            Clear();
        }
    }
