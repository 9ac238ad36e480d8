using Quaviren.Foundation.Appearance;
using SkiaSharp;

namespace Quaviren.Overlay.Composition.Chrome;

/// <summary>
/// How a <see cref="TextPill"/> looks: the text's size and weight, the padding around it, the pill's
/// corner radius, and the pill and text colours. Sizes are in pixels.
/// </summary>
internal sealed record TextPillStyle(
    double FontSize,
    SKFontStyleWeight Weight,
    double PaddingX,
    double PaddingY,
    double CornerRadius,
    Colour Pill,
    Colour Text);
