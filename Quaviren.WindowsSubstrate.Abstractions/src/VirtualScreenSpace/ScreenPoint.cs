namespace Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

/// <summary>
/// A position on the virtual desktop, in virtual-screen pixels: rightwards and downwards from the
/// primary monitor's top-left corner.
/// </summary>
public readonly record struct ScreenPoint(double Right, double Down)
{
    public static ScreenPoint operator +(ScreenPoint point, ScreenOffset offset) => new(point.Right + offset.Right, point.Down + offset.Down);

    /// <summary>The offset that carries <paramref name="from"/> onto <paramref name="to"/>.</summary>
    public static ScreenOffset operator -(ScreenPoint to, ScreenPoint from) => new(to.Right - from.Right, to.Down - from.Down);
}
