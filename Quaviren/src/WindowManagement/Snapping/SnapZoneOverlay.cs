using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Quaviren.Core.Windows.Owned;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;

namespace Quaviren.WindowManagement.Snapping;

/// <summary>
/// A topmost, transparent, click-through window holding the cells of one snap map, built once and
/// then only shown, hidden and moved, so a drag never waits on window creation.
/// </summary>
internal sealed class SnapZoneOverlay : ISnapZoneOverlay
{
    /// <summary>
    /// The native handle, when the platform gives one the Windows shell knows; null on any other
    /// windowing platform, where the shell-side chrome is left undone.
    /// </summary>
    private WindowHandle? Handle =>
        _window.TryGetPlatformHandle() is { HandleDescriptor: "HWND" } platform ? (WindowHandle)new HWND(platform.Handle) : null;

    private readonly SnapMap _map;
    private readonly NonManagedQuavirenWindows _nonManagedQuavirenWindows;
    private readonly Window _window;
    /// <summary>
    /// Where the overlay window was last placed, distinct from <see cref="_targetWindowIsMaximized"/> -
    /// that one decides what is lit *inside* the cells, and the two updates come from different
    /// triggers.
    /// </summary>
    private ScreenRect _placedOver;

    /// <summary>
    /// The cells, one per cell of the map, so the hover highlight can find the right one without
    /// searching.
    /// </summary>
    private readonly Dictionary<SnapMapCell, Border> _cells = [];

    /// <summary>
    /// What the cells picture now: a map can picture a maximized target's cells differently.
    /// </summary>
    private bool _targetWindowIsMaximized;

    private const double CellGap = 4;

    public SnapZoneOverlay(SnapMap map, NonManagedQuavirenWindows nonManagedQuavirenWindows)
    {
        _map = map;
        _nonManagedQuavirenWindows = nonManagedQuavirenWindows;
        _window = BuildWindow();
        _window.Content = BuildGrid();
        // Showing once here creates the native window so the click-through styles below have a
        // handle to act on; parking it off-screen and at one pixel keeps that show from being
        // seen.
        ParkOffScreenSoTheFirstShowDoesntFlash();
        _window.Show();
        _window.Hide();

        // Needs the native handle, which exists only after the Show above.
        if (Handle is { } handle)
        {
            _nonManagedQuavirenWindows.Register(new OwnHandle(handle));
            handle.MakeClickThroughHud();
        }
    }

    /// <summary>
    /// Show the map's cells laid over <paramref name="windowRect"/>, preselecting
    /// <paramref name="hovered"/> (if any), each cell picturing the region it snaps the window to.
    /// </summary>
    public void ShowOver(ScreenRect windowRect, bool targetWindowIsMaximized, SnapMapCell? hovered)
    {
        PictureCellsFor(targetWindowIsMaximized);
        Highlight(hovered);
        // Shown before placement, so a first show after Hide is sized by the SetBounds below
        // rather than keeping its old bounds.
        if (!_window.IsVisible) _window.Show();

        // Placement is skipped when the rectangle is unchanged, since this runs on every cursor
        // move during a drag.
        if (windowRect != _placedOver)
        {
            if (Handle is { } handle) handle.SetBounds(windowRect);
            else
            {
                _window.Position = new PixelPoint((int)windowRect.Left, (int)windowRect.Top);
                _window.Width = windowRect.Width;
                _window.Height = windowRect.Height;
            }
            _placedOver = windowRect;
        }
    }

    public void Hide()
    {
        if (!_window.IsVisible) return;
        _window.Hide();
        // Reset so the next ShowOver always places the window, even over the same rectangle it
        // last had.
        _placedOver = default;
    }

    /// <summary>
    /// Replace the monitor graphic inside each cell with the region the map pictures for it, without
    /// disturbing which cell (if any) is <see cref="Highlight">highlighted</see>.
    /// </summary>
    private void PictureCellsFor(bool targetWindowIsMaximized)
    {
        // The graphics are rebuilt only when what they picture changes; the borders, and so the
        // highlight, are kept.
        if (targetWindowIsMaximized == _targetWindowIsMaximized) return;
        _targetWindowIsMaximized = targetWindowIsMaximized;
        foreach (var (cell, border) in _cells)
            border.Child = MiniMonitor(_map.PictureOf(cell, targetWindowIsMaximized));
    }

    private void Highlight(SnapMapCell? hovered)
    {
        foreach (var (cell, border) in _cells)
        {
            // With hovered null no cell is lit, so every cell returns to the plain brushes.
            var lit = hovered is { } h && h.Column == cell.Column && h.Row == cell.Row;
            border.Background = lit ? CellFillHovered : CellFill;
            border.BorderBrush = lit ? CellEdgeHovered : CellEdge;
        }
    }

    private Grid BuildGrid()
    {
        var grid = new Grid();
        // As many columns and rows as the map's cells reach across.
        var columns = _map.Cells.Max(it => it.Column + it.ColumnSpan);
        var rows = _map.Cells.Max(it => it.Row + it.RowSpan);
        for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < rows; i++) grid.RowDefinitions.Add(new RowDefinition());

        foreach (var snapCell in _map.Cells)
        {
            var cell = BuildCell(_map.PictureOf(snapCell, targetWindowIsMaximized: false));

            Grid.SetColumn(cell, snapCell.Column);
            Grid.SetRow(cell, snapCell.Row);
            Grid.SetColumnSpan(cell, snapCell.ColumnSpan);
            Grid.SetRowSpan(cell, snapCell.RowSpan);
            grid.Children.Add(cell);

            _cells[snapCell] = cell;
        }

        return grid;
    }

    private static Border BuildCell(ScreenRect litRegion) => new()
    {
        Margin = new(CellGap),
        CornerRadius = new(6),
        Background = CellFill,
        BorderBrush = CellEdge,
        BorderThickness = new(1),
        Child = MiniMonitor(litRegion)
    };

    /// <summary>
    /// Draws a 160 by 100 monitor with the unit region lit; a region of Left 0.5 and Width 0.5
    /// lights a 78.5-wide strip starting at 1.5 plus 78.5, or 80.
    /// </summary>
    private static Control MiniMonitor(ScreenRect litRegion)
    {
        const double screenWidth = 160;
        const double screenHeight = 100;
        // Three units less than the outer size, for the 1.5-wide border on each side, so a full
        // region fills exactly the inside.
        const double innerWidth = screenWidth - 3;
        const double innerHeight = screenHeight - 3;

        var screen = new Border
        {
            Width = screenWidth,
            Height = screenHeight,
            CornerRadius = new(4),
            Background = ScreenFill,
            BorderBrush = ScreenEdge,
            BorderThickness = new(1.5)
        };

        var lit = new Rectangle
        {
            Width = litRegion.Width * innerWidth,
            Height = litRegion.Height * innerHeight,
            RadiusX = 2,
            RadiusY = 2,
            Fill = LitFill
        };
        Canvas.SetLeft(lit, 1.5 + litRegion.Left * innerWidth);
        Canvas.SetTop(lit, 1.5 + litRegion.Top * innerHeight);

        var canvas = new Canvas { Width = screenWidth, Height = screenHeight };
        canvas.Children.Add(screen);
        canvas.Children.Add(lit);

        // The Viewbox scales the fixed 160 by 100 drawing to whatever size the cell has.
        return new Viewbox { Child = canvas, Stretch = Stretch.Uniform, Margin = new(14) };
    }

    private static Window BuildWindow() => new()
    {
        WindowDecorations = WindowDecorations.None,
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
        Background = Brushes.Transparent,
        ShowInTaskbar = false,
        ShowActivated = false,
        Topmost = true,
        CanResize = false,
        Title = "Quaviren snap zones",
    };

    private void ParkOffScreenSoTheFirstShowDoesntFlash()
    {
        _window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Far outside any monitor, so the first Show cannot appear on screen.
        _window.Position = new(-32_000, -32_000);
        _window.Width = _window.Height = 1;
    }

    public void Dispose()
    {
        if (Handle is { } handle) _nonManagedQuavirenWindows.Forget(handle);
        _window.Close();
    }

    /// <summary>The window's handle as the own-window set records it.</summary>
    private sealed class OwnHandle(WindowHandle handle) : Quaviren.WindowsShellFacade.Windows.Universal.IWindow
    {
        public WindowHandle Handle { get; } = handle;
    }

    private static IBrush Immutable(byte a, byte r, byte g, byte b)
        => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.FromArgb(a, r, g, b));

    private static readonly IBrush CellFill = Immutable(0x40, 0x10, 0x10, 0x14);
    private static readonly IBrush CellFillHovered = Immutable(0x66, 0x3B, 0x82, 0xF6);
    private static readonly IBrush CellEdge = Immutable(0x55, 0xFF, 0xFF, 0xFF);
    private static readonly IBrush CellEdgeHovered = Immutable(0xFF, 0x60, 0xA5, 0xFA);
    private static readonly IBrush ScreenFill = Immutable(0x30, 0xFF, 0xFF, 0xFF);
    private static readonly IBrush ScreenEdge = Immutable(0x88, 0xFF, 0xFF, 0xFF);
    private static readonly IBrush LitFill = Immutable(0xDD, 0x60, 0xA5, 0xFA);
}
