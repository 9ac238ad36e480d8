using Quaviren.Appearance;
using SkiaSharp;
using Vortice.DirectComposition;
using System.Numerics;
using static System.Math;
using static SkiaSharp.SKFontStyleWeight;
using static VorticeEX.DirectCompositionEX.IDCompositionVisualEX;

namespace Quaviren.Composition.Chrome;

internal sealed class DesktopBadge : IDisposable
{
    // The caption floated over a desktop's preview, top-left.
    // Fixed, not scaled when the artwork shrinks, and hung the same inset in from the artwork's corner.
    private const double FontSize = 15;

    /// <summary>
    /// The sizes are in laid-out pixels; Render divides by the scale so that they survive the
    /// parent's shrink.
    /// </summary>
    private const double PaddingX      = 9;
    private const double PaddingY      = 4;
    private const double CornerRadius  = 6;
    private const double Inset         = 8;
    private static readonly Colour PillColour = new(0, 0, 0, 176);
    private static readonly Colour TextColour = new(0xFF, 0xFF, 0xFF, 0xFF);

    private static readonly TextPillStyle Style = new(FontSize, Normal, PaddingX, PaddingY, CornerRadius, PillColour, TextColour);
    private readonly CompositionContentFactory _contentFactory;
    private readonly IDCompositionVisual _visual;
    private string _caption;
    private bool   _placed;

    private double _scaleX = 1;
    private double _scaleY = 1;

    public IDCompositionVisual Visual => _visual;

    public DesktopBadge(CompositionContentFactory contentFactory, string caption)
    {
        _contentFactory = contentFactory;
        _caption        = caption;
        _visual         = App.CompositionDevice.CreateVisual();
    }

    // Re-letters the naming; the size and place are untouched.
    public void SetCaption(string caption)
    {
        // An unchanged caption costs nothing. A caption set before the first SizeFor is only
        // stored and gets drawn at placement.
        if (caption == _caption)
        {
            return;
        }

        _caption = caption;
        if (_placed)
        {
            Render();
        }
    }

    // Sizes and places the badge for the artwork entry shrunk by this factor, so it keeps its laid-out size and still hangs the same inset in from the artwork's corner instead of scaling down with it.
    public void SizeFor(double scaleX, double scaleY)
    {
        _scaleX = scaleX;
        _scaleY = scaleY;
        _placed = true;
        Render();
    }

    private void Render()
    {
        using var pill = new TextPill(_caption, Style);
        _visual.SetContent(_contentFactory.BitmapSurface(Key(), pill.Width, pill.Height, pill.Render));
        // The inverse scale cancels the parent's shrink. Example: at a scale of 0.25 the badge is
        // drawn 4x and offset by 32, which lands at 8 pixels after the parent scales it.
        _visual.SetTransform(new((float) (1 / _scaleX), 0, 0, (float) (1 / _scaleY), (float) (Inset / _scaleX), (float) (Inset / _scaleY)));
    }

    private string Key()
    {
        // Surfaces are cached per caption text, so badges that share a caption share one bitmap.
        return $"desktopbadge:{_caption}";
    }

    public void Dispose()
    {
        _visual.Dispose();
    }
}
