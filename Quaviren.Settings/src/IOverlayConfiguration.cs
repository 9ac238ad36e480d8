/*
 * Read-only overlay settings: preview style, wraparound, two animation switches each paired with
 * their styles, and the ControlWindowsWithAltWinMouse flag.
 */
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Settings.Animations;

namespace Quaviren.Settings;

public interface IOverlayConfiguration
{
  PreviewStyle PreviewStyle { get; }

  bool WrapAround { get; }

  bool OpenCloseZoomAnimates { get; }

  AnimationStyle OverlayOpenZoom { get; }

  AnimationStyle OverlayCloseZoom { get; }

  bool WindowDropSettleAnimates { get; }

  AnimationStyle WindowDropSettle { get; }

  bool ControlWindowsWithAltWinMouse { get; }
}
