namespace Quaviren.Settings.Animations;

/// <summary>
/// How one animation plays: how long it takes and how its speed changes on the way.
/// </summary>
public record struct AnimationStyle(TimeSpan Duration, EasingCurve Easing);
