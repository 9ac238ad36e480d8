namespace Quaviren.WindowsSubstrate.Abstractions.WindowClientAreaSpace;

/// <summary>
/// A position in a window's client area, from its top-left corner. Negative when a captured
/// pointer is left of or above the client area.
/// </summary>
public readonly record struct WindowClientAreaPoint(Pixels Right, Pixels Down);
