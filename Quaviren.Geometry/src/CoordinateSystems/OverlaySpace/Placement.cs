using System.Numerics;

using Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;
using Quaviren.Geometry.CoordinateSystems.PreviewSpace;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Geometry.CoordinateSystems.OverlaySpace;

/// <summary>
/// Per-frame transform between MirroredRegion soup and the on-screen display rect (Overlay).
/// The single bridge between the virtual desktop domain (VirtualScreenSpace, SurfaceSpace) and the display domain (Overlay, WindowSpace, Content).
/// </summary>
public readonly record struct Placement(ScreenRect MirroredRegion, PerAxisScale Scale, OverlayPoint ContentTopLeft)
{
    /// <summary>
    /// Builds a Placement that fills the given content area exactly with the mirrored region's bounding box.
    /// Per-axis scale; aspect distortion is intentional (the user picks fill-only mode, so the MirroredRegion stretches to the content area's dimensions).
    /// </summary>
    public static Placement Fill(ScreenRect mirroredRegion, OverlayRect contentArea) =>
        new(
            mirroredRegion,
            new PerAxisScale(
                contentArea.Width / mirroredRegion.Width,
                contentArea.Height / mirroredRegion.Height),
            contentArea.TopLeft);

    /// <summary>
    /// SurfaceSpace → OverlaySurface (skia canvas).
    /// The image the compositor renders is this exact Placement; painting content into it in SurfaceSpace then renders any item correctly.
    /// </summary>
    public Matrix3x2 ToMatrix() =>
        new(
            (float)Scale.Horizontal, 0,                          0,                          (float)Scale.Vertical,
            (float)ContentTopLeft.Right,  (float)ContentTopLeft.Down);

    // ---- VirtualScreenSpace bridge ----

    /// <summary>OverlaySpace → VirtualScreenSpace, via PreviewSpace and MirroredRegionSpace.</summary>
    public ScreenPoint ToScreen(OverlayPoint p) =>
        MirroredRegionConversions.ToScreenPoint(
            ToMirroredRegionPoint(ToPreviewPoint(p)),
            MirroredRegion);
    
    /// <summary>VirtualScreenSpace rect → OverlaySpace rect, routing through MirroredRegionSpace and PreviewSpace.</summary>
    public OverlayRect ToOverlay(ScreenRect r) =>
        new(
            ToOverlayPoint(
                ToPreviewPoint(
                    MirroredRegionConversions.ToMirroredRegionPoint(
                        r.TopLeft,
                        MirroredRegion))),
            new OverlaySize(
                r.Width * Scale.Horizontal,
                r.Height * Scale.Vertical));


    // ---- OverlaySpace bridge ----

    /// <summary>OverlaySpace point → PreviewSpace point, relative to the content top-left.</summary>
    public PreviewPoint ToPreviewPoint(OverlayPoint p) =>
        new(
            p.Right - ContentTopLeft.Right,
            p.Down - ContentTopLeft.Down);
    
    // ---- PreviewSpace bridge ----

    /// <summary>
    /// MirroredRegionSpace point → PreviewSpace point.
    /// The forward transform scales per-axis; the translation to the content top-left is applied by <see cref="ToOverlayPoint"/>.
    /// </summary>
    public PreviewPoint ToPreviewPoint(MirroredRegionPoint p) =>
        new(
            p.Right * Scale.Horizontal,
            p.Down * Scale.Vertical);

    /// <summary>PreviewSpace → MirroredRegionSpace, the inverse of the preview path.</summary>
    public MirroredRegionPoint ToMirroredRegionPoint(PreviewPoint p) =>
        new(
            p.Right  / Scale.Horizontal,
            p.Down   / Scale.Vertical);

    /// <summary>PreviewSpace point → OverlaySpace point, folding in the content top-left.</summary>
    public OverlayPoint ToOverlayPoint(PreviewPoint p) =>
        new(
            ContentTopLeft.Right + p.Right,
            ContentTopLeft.Down + p.Down);

    /// <summary>Overlay-side drag delta → MirroredRegion-soup delta. Pure scale, no translation.</summary>
    public MirroredRegionOffset ToMirroredRegionOffset(OverlayOffset delta) =>
        new(delta.Right / Scale.Horizontal,
            delta.Down / Scale.Vertical);

    /// <summary>
    /// Componentwise linear interpolation between two placements. Used by the reveal animation to step the live preview smoothly between the pre-reveal and post-reveal states.
    /// The mirrored region is taken unchanged from <paramref name="a"/> — a settings-load reveal keeps the same MirroredRegion by construction.
    /// </summary>
    public static Placement Lerp(Placement a, Placement b, double t) =>
        new(a.MirroredRegion,
            PerAxisScale.Lerp(a.Scale, b.Scale, t),
            new OverlayPoint(
                a.ContentTopLeft.Right + (b.ContentTopLeft.Right - a.ContentTopLeft.Right) * t,
                a.ContentTopLeft.Down + (b.ContentTopLeft.Down - a.ContentTopLeft.Down) * t));
}
