namespace Quaviren.Geometry.CoordinateSystems.OverlaySpace;

/// <summary>
/// Presentational wrap around the compositor's image inside the preview pane.
/// Carried alongside Placement so the editor and the tray panel can drive the same renderer without forking.
/// The corner radius is a rounded-rectangle clip applied to the compositor's output; the input hit-testing region remains the full ContentArea.
/// </summary>
public readonly record struct PreviewStyle(double Margin, double CornerRadius);
