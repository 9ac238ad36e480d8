using Avalonia.Controls;
using Quaviren.Composition.Mirrors.Desktops;
using Quaviren.Core.Threading;
using Quaviren.Desktops.Grid;
using Quaviren.Desktops.Windows;
using Quaviren.Overlay;
using Quaviren.Overlay.Stitched;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Dev;

/// <summary>
/// The application root of a developer session (<c>--harness</c>, composed by
/// <see cref="DevHarnessComponentRegistrar"/>): in place of the shell's hotkeys and gestures it opens the chosen grid
/// over the real desktops at once and plays the scenario its switches ask for — the open or close zoom replayed every
/// couple of seconds (<c>--zoom-open</c>, <c>--zoom-close</c>), or a drag or a drop's settle frozen part-way
/// (<see cref="DragFreezes"/>) — while a <c>capture.trigger</c> file beside the executable writes the screen to
/// <c>capture.png</c> (<see cref="TriggerFileCapturePump"/>) and <see cref="HarnessLog"/> tells what was set up.
/// </summary>
internal sealed class DevHarness : IApplicationRoot, IDisposable
{
    /// <summary>How long a burst leaves each zoom before playing it again.</summary>
    private static readonly TimeSpan BurstInterval = TimeSpan.FromSeconds(2);

    /// <summary>How often the harness looks whether the grid has finished opening, to freeze a drag on it.</summary>
    private static readonly TimeSpan OpenPoll = TimeSpan.FromMilliseconds(100);

    private readonly DevHarnessOptions _options;
    private readonly DesktopGrid _desktopGrid;
    private readonly ForegroundSeizer _foregroundSeizer;
    private readonly DesktopMonitorMirrorCache _cache;
    private readonly OverlayController _controller;
    private readonly VirtualScreen _virtualScreen;
    private readonly IUiThread _uiThread;
    private IUiThreadTimer? _scenario;
    private bool _disposed;

    public DevHarness(DevHarnessOptions options, DesktopGrid desktopGrid, ForegroundSeizer foregroundSeizer,
        DesktopMonitorMirrorCache cache, OverlayController controller, VirtualScreen virtualScreen, IUiThread uiThread)
    {
        _options = options;
        _desktopGrid = desktopGrid;
        _foregroundSeizer = foregroundSeizer;
        _cache = cache;
        _controller = controller;
        _virtualScreen = virtualScreen;
        _uiThread = uiThread;
        // Opened once the UI is idle, as the shell warms up, so the composition finishes first.
        _uiThread.PostBackground(Open);
    }

    /// <summary>The grid the harness shows, once its window has built it.</summary>
    private OverlayGrid? Grid => _controller.Window?.Grid;

    private void Open()
    {
        if (_disposed) return;
        var desktops = _desktopGrid.Desktops;
        HarnessLog.Log($"harness: {_controller.World} grid over {desktops.Count} desktops " +
            $"[{string.Join(", ", desktops.Select(it => $"{it.Index}{(it.IsCurrent ? "*" : "")}: {it.Windows().Count} windows"))}], " +
            $"screen {_virtualScreen.Bounds.Width}x{_virtualScreen.Bounds.Height} at {_virtualScreen.Bounds.Left},{_virtualScreen.Bounds.Top}, {_options}");
        _cache.Warm();
        _controller.Prewarm();
        // The foreground is taken from whatever started the harness, so the grid can claim it when it reveals.
        _foregroundSeizer.Seize();
        _controller.Toggle();
        if (_controller.Window is Window window)
            TriggerFileCapturePump.Start(window, _virtualScreen.Bounds);

        if (_options.BurstOpenZoom || _options.BurstCloseZoom)
        {
            _scenario = _uiThread.NewTimer(ReplayZoom);
            _scenario.Start(BurstInterval);
        }
        else if (_options.FreezePanelDrag || _options.FreezeWindowDrag || _options.FreezeSettleDrop)
        {
            _scenario = _uiThread.NewTimer(FreezeOnceOpen);
            _scenario.Start(OpenPoll);
        }
    }

    /// <summary>
    /// Plays the chosen zoom again: an open grid is hidden at once and reopened for the open zoom, or closed with the
    /// close zoom and reopened on the next beat.
    /// </summary>
    private void ReplayZoom()
    {
        // Mid-zoom the beat is skipped, so each zoom plays out whole.
        if (_disposed || (_controller.IsVisible && !_controller.IsOpen)) return;
        if (_controller.IsOpen && _options.BurstOpenZoom) _controller.Conceal();
        HarnessLog.Log(_controller.IsOpen ? "zoom burst: closing" : "zoom burst: opening");
        _controller.Toggle();
    }

    private void FreezeOnceOpen()
    {
        if (_disposed || !_controller.IsOpen || Grid is not { } grid) return;
        _scenario!.Stop();
        if (Freezes(grid) is not { } freezes)
        {
            HarnessLog.Log($"No drag freezes for the {_controller.World} grid; it stays open as it is.");
            return;
        }

        if (_options.FreezePanelDrag) freezes.FreezeMidPanelDrag();
        else if (_options.FreezeWindowDrag) freezes.FreezeMidWindowDrag();
        else freezes.FreezeMidSettleDrop();
    }

    private static DragFreezes? Freezes(OverlayGrid grid) => grid switch
    {
        StitchedGrid stitched => new StitchedGridDragFreezes(stitched),
        _ => null,
    };

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _scenario?.Stop();
    }
}
