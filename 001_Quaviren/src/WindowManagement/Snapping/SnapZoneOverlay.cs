using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;
using Vanara.PInvoke;

namespace Quaviren.WindowManagement.Snapping;

/// <summary>
/// A topmost, transparent, click-through window holding a three-by-three grid of snap cells, built
/// once and then only shown, hidden and moved, so a drag never waits on window creation.
/// </summary>
internal sealed class SnapZoneOverlay : IOwnedWindow
{
    public HWND Handle => new(_window.TryGetPlatformHandle()!.Handle);

    private readonly Window _window;
    /// <summary>
    /// Where the overlay window was last placed, distinct from <see cref="_centreRegion"/> - that
    /// one is what is lit *inside* the window, and the two updates come from different triggers.
    /// </summary>
    private ScreenRect _placedOver;

    /// <summary>
    /// The cells, indexed <c>[(int)horizontal, (int)vertical]</c> so the hover highlight can find
    /// the right one without searching.
    /// </summary>
    private readonly Border[,] _cells = new Border[3, 3];

    /// <summary>
    /// A full-screen unit region, matching what the centre cell is built with, so the first
    /// ShowCentreAs with that region does not rebuild it.
    /// </summary>
    private ScreenRect _centreRegion = new(0, 0, 1, 1);

    private const double CellGap = 4;

    public SnapZoneOverlay()
    {
        _window = BuildWindow();
        _window.Content = BuildGrid();
        // Showing once here creates the native window so the click-through styles below have a
        // handle to act on; parking it off-screen and at one pixel keeps that show from being
        // seen.
        ParkOffScreenSoTheFirstShowDoesntFlash();
        _window.Show();
        _window.Hide();

        // Needs the native handle, which exists only after the Show above.
        WindowChromeOperations.MakeClickThroughHud(this);
    }

    /// <summary>
    /// Show the nine zones laid over <paramref name="windowRect"/>, preselecting
    /// <paramref name="hovered"/> (if any), with the centre cell's picture always showing
    /// <paramref name="centreRegion"/> regardless of which cell is being hovered.
    /// </summary>
    public void ShowOver(ScreenRect windowRect, ClickSnap? hovered, ScreenRect centreRegion)
    {
        ShowCentreAs(centreRegion);
        Highlight(hovered);
        // Shown before placement, so a first show after Hide is sized by the SetBounds below
        // rather than keeping its old bounds.
        if (!_window.IsVisible) _window.Show();

        // Placement is skipped when the rectangle is unchanged, since this runs on every cursor
        // move during a drag.
        if (windowRect != _placedOver)
        {
            WindowPlacementOperations.SetBounds(this, windowRect);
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
    /// Replace the monitor graphic inside the centre cell with one showing <paramref name="region"/>
    /// lit, without disturbing which cell (if any) is <see cref="Highlight">highlighted</see>.
    /// </summary>
    private void ShowCentreAs(ScreenRect region)
    {
        // The centre graphic is rebuilt only when its region changes; the border, and so the
        // highlight, is kept.
        if (region == _centreRegion) return;
        _centreRegion = region;
        _cells[1, 1].Child = MiniMonitor(region);
    }

    private void Highlight(ClickSnap? hovered)
    {
        for (var h = 0; h < 3; h++)
            for (var v = 0; v < 3; v++)
            {
                // With hovered null no cell is lit, so every cell returns to the plain brushes.
                var lit = hovered is { } s && (int)s.Horizontal == h && (int)s.Vertical == v;
                _cells[h, v].Background = lit ? CellFillHovered : CellFill;
                _cells[h, v].BorderBrush = lit ? CellEdgeHovered : CellEdge;
            }
    }

    private Grid BuildGrid()
    {
        var grid = new Grid();
        for (var i = 0; i < 3; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
        }

        // Cell indices rely on the band enums' values being 0 to 2, matching both the grid and the
        // array bounds.
        foreach (HorizontalBand h in Enum.GetValues<HorizontalBand>())
            foreach (VerticalBand v in Enum.GetValues<VerticalBand>())
            {
                var snap = new ClickSnap(h, v);
                var cell = BuildCell(snap.UnitRegion);

                Grid.SetColumn(cell, (int)h);
                Grid.SetRow(cell, (int)v);
                grid.Children.Add(cell);

                _cells[(int)h, (int)v] = cell;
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

    public void Dispose() => _window.Close();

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
