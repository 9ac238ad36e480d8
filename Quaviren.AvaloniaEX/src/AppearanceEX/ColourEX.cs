/*
 * Converts a foundation Colour into an Avalonia Color, copying each channel.
 */
using Avalonia.Media;
using Quaviren.Foundation.Appearance;

namespace Quaviren.AvaloniaEX.AppearanceEX;

/// <summary>
/// Helpers for <see cref="Colour"/>.
/// </summary>
internal static class ColourEX
{
    /// <summary>
    /// FromArgb takes alpha first, then red, green and blue.
    /// </summary>
    public static Color ToAvaloniaColour(this Colour @this) =>
        Color.FromArgb(@this.Alpha, @this.Red, @this.Green, @this.Blue);
}
