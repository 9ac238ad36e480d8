namespace Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

/// <summary>
/// A displacement on the virtual desktop, in virtual-screen pixels.
/// </summary>
public readonly record struct ScreenOffset(double Right, double Down)
{
    public ScreenOffset Negated() => new(-Right, -Down);

    public ScreenOffset Plus(ScreenOffset other) => new(Right + other.Right, Down + other.Down);

    public ScreenOffset Minus(ScreenOffset other) => new(Right - other.Right, Down - other.Down);

    public ScreenOffset Scaled(double factor) => new(Right * factor, Down * factor);

    /// <summary>How far the offset carries, in pixels: (3, 4) is 5 long.</summary>
    public double Length => Math.Sqrt(Right * Right + Down * Down);
}
