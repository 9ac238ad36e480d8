/*
 * Turns an embedded shadow image into per-patch alpha pixels, one calibration for active windows
 * and one for inactive windows, each held in a static LazyCE field. The constructor decodes the
 * map, scales its alpha by strength and zeroes the frame interior, then averages the middle of
 * each edge into a settled depth profile. Corner and edge patches are sliced from these, with
 * corners feathered into the profiles so the seams match.
 */
using System.Linq;
using System.Reflection;
using Compze.Internals.SystemCE;
using SkiaSharp;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Composition.Mirrors.Windows.DropShadows;

internal sealed class WindowDropShadowCalibration
{
    private static readonly LazyCE<WindowDropShadowCalibration> ActiveWindowCalibration =
        new(() => new WindowDropShadowCalibration("window-drop-shadow-active.png", ActiveWindowStrength));

    private static readonly LazyCE<WindowDropShadowCalibration> InactiveWindowCalibration =
        new(() => new WindowDropShadowCalibration("window-drop-shadow-inactive.png", InactiveWindowStrength));

    public static WindowDropShadowCalibration ActiveWindow => ActiveWindowCalibration.Value;
    public static WindowDropShadowCalibration InactiveWindow => InactiveWindowCalibration.Value;

    public const double ActiveWindowStrength = 0.938;
    public const double InactiveWindowStrength = 0.938;
    public const int Margin = 160;
    /// <summary>
    /// CornerPatchSize minus Margin: how far each corner patch reaches past the shadow band over
    /// the frame, where pixels are zeroed as frame interior.
    /// </summary>
    public const int CornerInset = 96;
    public const int CornerPatchSize = 256;
    public const int MinimumFrameSideWithShadow = 192;

    /// <summary>
    /// Number of samples averaged along the middle of an edge to get one settled value per depth.
    /// </summary>
    private const int StripAveragingBand = 16;

    // Width of the band over which a corner patch's toward-the-strip edge blends into the strip's settled profile
    private const int SeamFeatherWidth = 64;

    /// <summary>
    /// Strength-scaled alpha per map pixel, row-major with _mapWidth bytes per row; read only
    /// through AlphaAt.
    /// </summary>
    private readonly byte[] _alpha;
    private readonly int _mapWidth;
    private readonly int _mapHeight;

    /// <summary>
    /// Margin bytes each; index 0 is the map's outer edge for top and left, and the frame side for
    /// bottom and right.
    /// </summary>
    private readonly byte[] _settledTop;
    private readonly byte[] _settledBottom;
    private readonly byte[] _settledLeft;
    private readonly byte[] _settledRight;

    /// <summary>
    /// Sliced once per calibration, and PatchPixels returns the same buffers on every call.
    /// </summary>
    private readonly IReadOnlyDictionary<WindowDropShadowPatch, PremultipliedBgraPixelBuffer> _patchPixels;

    private WindowDropShadowCalibration(string assetFileName, double strength)
    {
        using var map = DecodeAsset(assetFileName);
        _mapWidth = map.Width;
        _mapHeight = map.Height;
        _alpha = AlphaWithFrameInteriorZeroed(map, strength);

        // The profiles must be filled before slicing, because SlicePatchPixels reads them for both
        // corners and edges.
        _settledTop = SettledHorizontalProfile(mapTop: 0);
        _settledBottom = SettledHorizontalProfile(mapTop: _mapHeight - Margin);
        _settledLeft = SettledVerticalProfile(mapLeft: 0);
        _settledRight = SettledVerticalProfile(mapLeft: _mapWidth - Margin);
        _patchPixels = Enum.GetValues<WindowDropShadowPatch>().ToDictionary(it => it, SlicePatchPixels);
    }

    public PremultipliedBgraPixelBuffer PatchPixels(WindowDropShadowPatch patch) => _patchPixels[patch];

    private PremultipliedBgraPixelBuffer SlicePatchPixels(WindowDropShadowPatch patch) => patch switch
    {
        WindowDropShadowPatch.CornerTopLeft => Corner(mapLeft: 0, mapTop: 0),
        WindowDropShadowPatch.CornerTopRight => Corner(
            mapLeft: _mapWidth - CornerPatchSize, mapTop: 0),
        WindowDropShadowPatch.CornerBottomLeft => Corner(
            mapLeft: 0, mapTop: _mapHeight - CornerPatchSize),
        WindowDropShadowPatch.CornerBottomRight => Corner(
            mapLeft: _mapWidth - CornerPatchSize,
            mapTop: _mapHeight - CornerPatchSize),

        WindowDropShadowPatch.EdgeTop => HorizontalEdgeSlice(mapTop: 0),
        WindowDropShadowPatch.EdgeBottom => HorizontalEdgeSlice(
            mapTop: _mapHeight - Margin),
        WindowDropShadowPatch.EdgeLeft => VerticalEdgeSlice(mapLeft: 0),
        WindowDropShadowPatch.EdgeRight => VerticalEdgeSlice(
            mapLeft: _mapWidth - Margin),

        _ => throw new ArgumentOutOfRangeException(nameof(patch)),
    };

    private PremultipliedBgraPixelBuffer Corner(int mapLeft, int mapTop)
    {
        const int size = CornerPatchSize;
        var margin = Margin;
        // Corners are told apart by whether an origin is zero, so the map must be wider and taller
        // than CornerPatchSize for the right and bottom corners to start past 0.
        var isLeft = mapLeft == 0;
        var isTop = mapTop == 0;
        var pixels = new byte[size * size * PremultipliedBgraPixelBuffer.BytesPerPixel];
        for (var patchY = 0; patchY < size; patchY++)
        for (var patchX = 0; patchX < size; patchX++)
        {
            var x = mapLeft + patchX;
            var y = mapTop + patchY;
            var measured = AlphaAt(x, y);

            // blend the toward-the-strip edge of the corner into the strip's settled profile
            byte alpha;
            // Rows inside the top or bottom shadow band feather horizontally. This check runs
            // first, so the outer square where both bands meet follows the horizontal strip.
            if (isTop ? y < margin : y >= _mapHeight - margin)
            {
                var settled = isTop ? _settledTop[y] : _settledBottom[y - (_mapHeight - margin)];
                // The seam is the patch side that faces the strip: for a left corner, patchX 250
                // lies 5 pixels from it.
                var distanceToSeam = isLeft ? (size - 1 - patchX) : patchX;
                alpha = FeatheredTowardSettled(measured, settled, distanceToSeam);
            }
            else if (isLeft ? x < margin : x >= _mapWidth - margin)
            {
                // Columns in the side band outside the top or bottom band feather vertically;
                // pixels in neither band keep their measured alpha.
                var settled = isLeft ? _settledLeft[x] : _settledRight[x - (_mapWidth - margin)];
                var distanceToSeam = isTop ? (size - 1 - patchY) : patchY;
                alpha = FeatheredTowardSettled(measured, settled, distanceToSeam);
            }
            else alpha = measured;

            // Only the alpha byte is written, so blue, green and red stay zero, which in
            // premultiplied BGRA is black at that alpha.
            pixels[(patchY * size + patchX) * PremultipliedBgraPixelBuffer.BytesPerPixel + 3] = alpha;
        }
        return new PremultipliedBgraPixelBuffer(pixels, size, size);
    }

    // Ramps the alpha from the strip's `settled` value (at distanceToSeam == 0) to `measured`
    // (at distanceToSeam >= SeamFeatherWidth), so the patch hands off to the strip
    // with matching luminance at the seam
    private static byte FeatheredTowardSettled(byte measured, byte settled, int distanceToSeam)
    {
        if (distanceToSeam >= SeamFeatherWidth) return measured;
        // Example: measured 100, settled 60 and distance 16 give progress 0.75 and alpha 100 - 40
        // × 0.75 = 70.
        var progressToSeam = (double)(SeamFeatherWidth - distanceToSeam) / SeamFeatherWidth;
        return (byte)Math.Round(measured + (settled - measured) * progressToSeam);
    }

    /// <summary>
    /// A one-pixel-wide column that holds the settled profile; the layout stretches it horizontally
    /// along the edge, as VerticalEdgeSlice's one-pixel row is stretched vertically.
    /// </summary>
    private PremultipliedBgraPixelBuffer HorizontalEdgeSlice(int mapTop)
    {
        var profile = mapTop == 0 ? _settledTop : _settledBottom;
        var pixels = new byte[Margin * PremultipliedBgraPixelBuffer.BytesPerPixel];
        for (var y = 0; y < Margin; y++)
            pixels[y * PremultipliedBgraPixelBuffer.BytesPerPixel + 3] = profile[y];
        return new PremultipliedBgraPixelBuffer(pixels, width: 1, height: Margin);
    }

    private PremultipliedBgraPixelBuffer VerticalEdgeSlice(int mapLeft)
    {
        var profile = mapLeft == 0 ? _settledLeft : _settledRight;
        var pixels = new byte[Margin * PremultipliedBgraPixelBuffer.BytesPerPixel];
        for (var x = 0; x < Margin; x++)
            pixels[x * PremultipliedBgraPixelBuffer.BytesPerPixel + 3] = profile[x];
        return new PremultipliedBgraPixelBuffer(pixels, width: Margin, height: 1);
    }

    /// <summary>
    /// For each depth row of a horizontal band, averages alpha around the map's horizontal middle,
    /// away from the corners, so the strip carries one value per row.
    /// </summary>
    private byte[] SettledHorizontalProfile(int mapTop)
    {
        var profile = new byte[Margin];
        for (var index = 0; index < Margin; index++)
        {
            var mapY = mapTop + index;
            profile[index] = MeanAlphaOverBand(
                along => AlphaAt(along, mapY),
                bandCenter: _mapWidth / 2);
        }
        return profile;
    }

    private byte[] SettledVerticalProfile(int mapLeft)
    {
        var profile = new byte[Margin];
        for (var index = 0; index < Margin; index++)
        {
            var mapX = mapLeft + index;
            profile[index] = MeanAlphaOverBand(
                along => AlphaAt(mapX, along),
                bandCenter: _mapHeight / 2);
        }
        return profile;
    }

    private static byte MeanAlphaOverBand(Func<int, byte> alphaAt, int bandCenter)
    {
        var sum = 0;
        // Runs from bandCenter - 8 to bandCenter + 7, which is 16 samples; for a 600-wide map that
        // is x 292 to 307. The sum is divided by 16 with truncation.
        for (var along = bandCenter - StripAveragingBand / 2; along < bandCenter + StripAveragingBand / 2; along++)
            sum += alphaAt(along);
        return (byte)(sum / StripAveragingBand);
    }

    private byte AlphaAt(int x, int y) => _alpha[y * _mapWidth + x];

    /// <summary>
    /// Scales each pixel's alpha by strength, then rounds and clamps it to 0–255, so 200 × 0.938 =
    /// 187.6 becomes 188. Pixels at least Margin in from every side become 0, so the parts of
    /// corner patches that overlap the window frame stay transparent.
    /// </summary>
    private static byte[] AlphaWithFrameInteriorZeroed(SKBitmap map, double strength)
    {
        var width = map.Width;
        var height = map.Height;
        var premultiplied = map.Pixels;
        var alpha = new byte[width * height];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var insideFrameInterior = x >= Margin &&
                                      x < width - Margin &&
                                      y >= Margin &&
                                      y < height - Margin;
            alpha[y * width + x] = insideFrameInterior
                ? (byte)0
                : (byte)Math.Clamp((int)Math.Round(premultiplied[y * width + x].Alpha * strength), 0, 255);
        }
        return alpha;
    }

    private static SKBitmap DecodeAsset(string assetFileName)
    {
        var assembly = typeof(WindowDropShadowCalibration).Assembly;
        // Single throws unless exactly one embedded resource name ends with the file name,
        // compared ordinally.
        var resourceName = assembly.GetManifestResourceNames().Single(
            it => it.EndsWith(assetFileName, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        // Decode returns null for data it cannot read, and that becomes an
        // InvalidOperationException naming the asset.
        return SKBitmap.Decode(stream)
            ?? throw new InvalidOperationException("cannot decode the embedded shadow calibration map " + assetFileName);
    }
}
