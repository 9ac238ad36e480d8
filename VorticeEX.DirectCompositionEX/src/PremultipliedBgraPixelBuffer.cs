namespace VorticeEX.DirectCompositionEX;

/// <summary>
/// Pixels ready to upload to a DirectComposition surface: premultiplied BGRA, <see cref="BytesPerPixel"/> bytes a
/// pixel, rows top to bottom with no padding between them.
/// </summary>
public sealed class PremultipliedBgraPixelBuffer
{
    /// <summary>The bytes of one pixel: blue, green, red and alpha, with the colours already multiplied by alpha.</summary>
    public const int BytesPerPixel = 4;

    /// <param name="bytes">The pixels; exactly <paramref name="width"/> × <paramref name="height"/> × <see cref="BytesPerPixel"/> bytes.</param>
    /// <param name="width">The width in pixels.</param>
    /// <param name="height">The height in pixels.</param>
    /// <exception cref="ArgumentException">The byte count does not match the size.</exception>
    public PremultipliedBgraPixelBuffer(byte[] bytes, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        if (bytes.Length != (long)width * height * BytesPerPixel)
            throw new ArgumentException($"{width}x{height} pixels take {(long)width * height * BytesPerPixel} bytes, not {bytes.Length}.", nameof(bytes));
        Bytes = bytes;
        Width = width;
        Height = height;
    }

    /// <summary>The pixels, premultiplied BGRA.</summary>
    public byte[] Bytes { get; }

    /// <summary>The width in pixels.</summary>
    public int Width { get; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; }
}
