namespace Quaviren.Geometry;

/// <summary>
/// A scale that may stretch the two axes by different factors.
/// </summary>
public readonly record struct PerAxisScale(double Horizontal, double Vertical)
{
    public static PerAxisScale Identity { get; } = new(1, 1);

    /// <summary>Componentwise: <paramref name="t"/> 0 gives <paramref name="a"/>, 1 gives <paramref name="b"/>.</summary>
    public static PerAxisScale Lerp(PerAxisScale a, PerAxisScale b, double t) =>
        new(a.Horizontal + (b.Horizontal - a.Horizontal) * t, a.Vertical + (b.Vertical - a.Vertical) * t);

    /// <summary>This scale applied after <paramref name="other"/>: the factors multiply per axis.</summary>
    public PerAxisScale CombinedWith(PerAxisScale other) => new(Horizontal * other.Horizontal, Vertical * other.Vertical);
}
