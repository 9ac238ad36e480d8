namespace Quaviren.Foundation.Appearance;

/// <summary>
/// An sRGB colour with straight (not premultiplied) alpha; opaque unless told otherwise.
/// </summary>
public readonly record struct Colour(byte Red, byte Green, byte Blue, byte Alpha = 255);
