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
}
