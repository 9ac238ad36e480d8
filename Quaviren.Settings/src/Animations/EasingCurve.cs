namespace Quaviren.Settings.Animations;

/// <summary>
/// A cubic ease from 0 to 1 described by its speeds at the start and at the end, each as a multiple
/// of the average speed: 1 and 1 is linear, 3 and 0 starts fast and comes smoothly to rest.
/// </summary>
public readonly record struct EasingCurve(double StartSpeed, double EndSpeed)
{
    /// <summary>Starts at three times the average speed and ends at rest.</summary>
    public static EasingCurve EaseOut { get; } = new(3, 0);

    /// <summary>The cubic's coefficients in progress = a·t + b·t² + c·t³ over t from 0 to 1.</summary>
    private (double A, double B, double C) Unit => (StartSpeed, 3 - 2 * StartSpeed - EndSpeed, StartSpeed + EndSpeed - 2);

    /// <summary>Progress (0 to 1) at the given fraction of the duration.</summary>
    public double ProgressAt(double timeFraction)
    {
        var (a, b, c) = Unit;
        var t = Math.Clamp(timeFraction, 0, 1);
        return ((c * t + b) * t + a) * t;
    }

    /// <summary>
    /// The first fraction of the duration at which the curve reaches <paramref name="progress"/>.
    /// </summary>
    public double TimeForProgress(double progress)
    {
        double low = 0, high = 1;
        for (var step = 0; step < 50; step++)
        {
            var middle = (low + high) / 2;
            if (ProgressAt(middle) < progress) low = middle;
            else high = middle;
        }
        return high;
    }

    /// <summary>
    /// The curve stretched over <paramref name="distance"/> and <paramref name="seconds"/>: the
    /// linear, quadratic and cubic coefficients of the position as a polynomial in seconds.
    /// </summary>
    public (double Linear, double Quadratic, double Cubic) PolynomialFor(double distance, double seconds)
    {
        var (a, b, c) = Unit;
        return (distance * a / seconds, distance * b / (seconds * seconds), distance * c / (seconds * seconds * seconds));
    }
}
