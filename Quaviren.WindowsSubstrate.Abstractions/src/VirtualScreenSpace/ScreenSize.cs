using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

/// <summary>
/// Extent in virtual-screen pixels.
/// </summary>
public readonly record struct ScreenSize(double Width, double Height);
