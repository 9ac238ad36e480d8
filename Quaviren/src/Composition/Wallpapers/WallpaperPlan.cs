using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Foundation.Appearance;
using Quaviren.Geometry;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Composition.Wallpapers;

/// <summary>
/// Equality compares all nine fields, with Path compared ordinally and case-sensitively.
/// </summary>
public readonly record struct WallpaperPlan(
  string Path,
  WallpaperFit Fit,
  int Width,
  int Height,
  int ContentWidth,
  int ContentHeight,
  int SliceX,
  int SliceY,
  Colour Background
)
{
  /// <summary>
  /// The plan for showing <paramref name="image"/> on <paramref name="monitor"/> at
  /// <paramref name="size"/>, over <paramref name="background"/> where the picture leaves the
  /// surface uncovered.
  /// </summary>
  public static WallpaperPlan For(WallpaperImage image, PixelSize size, ScreenRect monitor, ScreenRect virtualScreen, Colour background) =>
    WallpaperImageDecoder.PlanFor(image, size.Width, size.Height, monitor, virtualScreen, background);

  /// <summary>The surface the plan fills.</summary>
  public PixelSize Size => new(Width, Height);

  /// <summary>
  /// Decodes and lays out the picture, then lays it over the background colour: a Fit or Center
  /// picture's margins and a tile's gaps show the colour, not transparency.
  /// </summary>
  public PremultipliedBgraPixelBuffer Render()
  {
    var pixels = WallpaperImageDecoder.Render(this);
    UnderlayBackground(pixels);
    return new PremultipliedBgraPixelBuffer(pixels, Width, Height);
  }

  /// <summary>
  /// The disk-cache file name of these pixels: every input that shapes them, the source picture by
  /// its content hash, and the entry format.
  /// </summary>
  public string CacheEntryFileName(string sourceContentHash, int formatVersion) =>
    $"v{formatVersion}-{sourceContentHash}-{Fit}-{Width}x{Height}-{ContentWidth}x{ContentHeight}" +
    $"-{SliceX}_{SliceY}-{Background.Red:X2}{Background.Green:X2}{Background.Blue:X2}{Background.Alpha:X2}.bgra";

  /// <summary>
  /// Premultiplied "over": each pixel keeps its own colour and lets the background through as far
  /// as its alpha leaves room.
  /// </summary>
  private void UnderlayBackground(byte[] pixels)
  {
    if (Background.Alpha == 0) return;
    var alpha = Background.Alpha;
    // The background premultiplied once, in BGRA order.
    byte blue = (byte)(Background.Blue * alpha / 255), green = (byte)(Background.Green * alpha / 255), red = (byte)(Background.Red * alpha / 255);
    for (var at = 0; at + 3 < pixels.Length; at += PremultipliedBgraPixelBuffer.BytesPerPixel)
    {
      var room = 255 - pixels[at + 3];
      if (room == 0) continue;
      pixels[at] = (byte)(pixels[at] + blue * room / 255);
      pixels[at + 1] = (byte)(pixels[at + 1] + green * room / 255);
      pixels[at + 2] = (byte)(pixels[at + 2] + red * room / 255);
      pixels[at + 3] = (byte)(pixels[at + 3] + alpha * room / 255);
    }
  }
}
