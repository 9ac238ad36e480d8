namespace Quaviren.WindowsSubstrate.Abstractions.WindowClientAreaSpace;

/// <summary>
/// A whole number of pixels in a window's client area.
/// </summary>
public readonly record struct Pixels(int Value);
