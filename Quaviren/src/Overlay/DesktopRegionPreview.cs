using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Composition.Animations;
using Quaviren.Desktops;
using Quaviren.Geometry.IDCompositionVisualSpace;
using Quaviren.Geometry.OverlaySpace;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;
using AnimationStyle = Quaviren.Composition.Animations.AnimationStyle;

namespace Quaviren.Overlay;

/// <summary>
///     One desktop's reduced view: the window mirror, the taskbars beside it, the badge and
///     the current frame.
/// </summary>
internal abstract class DesktopRegionPreview(DesktopRegionVisual visual, Desktop desktop, ScreenRect source) : ISettlingPreview, IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<DesktopRegionPreview>();
    private readonly DesktopRegionVisual _visual = visual;

    public Desktop Desktop { get; } = desktop;

    /// <summary>
    ///     The desktop's region, virtual-screen coordinates. Independent of where the preview is
    ///     placed.
    /// </summary>
    public ScreenRect Source { get; } = source;

    /// <summary>The region's reduced at this preview's own factor.</summary>
    public Placement Placement { get; private set; }

    /// <summary>This preview's placed window.</summary>
    public OverlayRect Bounds { get; private set; }

    /// <summary>Where the content's drawn within those bounds.</summary>
    public OverlayRect ContentBounds => Placement.MapToOverlay(Source);

    public DesktopRegionVisual Visual => _visual;

    public void Attach() => _visual.Attach();

    public void Detach() => _visual.Detach();

    public void PlaceIn(OverlayRect overlayRect)
    {
        Bounds = overlayRect;
        ApplyPlacement(overlayRect);
    }

    /// <summary>
    /// Clamped so a point on the inset border or outside the content still maps to a point inside
    /// the desktop's region.
    /// </summary>
    public ScreenPoint ScreenPointAt(OverlayPoint p) => Source.ClampInterior(Placement.Unmap(p));

    /// <summary>The desktop's own window at a point, if any.</summary>
    public ManagedWindow? WindowAt(OverlayPoint p)
    {
        var s = Placement.Unmap(p);
        return Desktop.Windows().FirstOrDefault(w => w.Bounds.Contains(s));
    }

    /// <summary>A window's placed rect.</summary>
    public OverlayRect OverlayRectOf(ManagedWindow window) => Placement.MapToOverlay(window.Bounds);

    /// <summary>
    /// Divides by the scale so a drag in overlay pixels becomes source pixels; at ScaleX 0.25 a
    /// 10-pixel drag moves the mirrored windows 40 pixels.
    /// </summary>
    public VisualOffset ToSourceOffset(OverlayPoint delta)
        => new((float)(delta.X / Placement.ScaleX), (float)(delta.Y / Placement.ScaleY));

    public void DragWindowsBy(OverlayPoint delta) => _visual.SetWindowsOffset(ToSourceOffset(delta));

    public void LiftForDrag() => _visual.LiftForDrag();

    public void AnimateWindowsToRest(VisualOffset from, VisualOffset rest, AnimationStyle style)
        => _visual.AnimateWindows(from, rest, style);

    /// <summary>
    ///     Takes the grab travel off a preview that stays while something lands over the top of
    ///     it, so the two windows arrive in the same frame.
    /// </summary>
    public void DropSettleOffset() => _visual.SetWindowsOffset(new VisualOffset(0f, 0f));

    /// <summary>
    ///     The windows back at rest where the arrangement says, under the frame.
    /// </summary>
    public void ResetWindows()
    {
        _visual.SetWindowsOffset(new VisualOffset(0f, 0f));
        _visual.RestWindowsUnderFrame();
        RefreshMirror();
    }

    public void Refresh()
    {
        RefreshData();
        RefreshMirror();
    }

    /// <summary>
    ///     The taskbars and the current frame and badge's state.
    /// </summary>
    public void RefreshData()
    {
        _visual.RefreshTaskbarsAndLiveWallpaper();
        _visual.SetCurrent(Desktop.IsCurrent);
        _visual.SetBadge(Desktop.Label.Caption);
    }

    public void RefreshMirror() => _visual.Show(CurrentMembership());

    public bool IsRiding => _visual.IsRiding;

    public void BeginRide(IReadOnlyList<ManagedWindow> riding)
    {
        // Everything on the desktop not in the riding list stays behind, so the two lists never
        // overlap.
        var staying = Desktop.Windows().Where(window => !riding.Contains(window)).ToList();
        Log.Info($"ride desktop {Desktop.Index} current={Desktop.IsCurrent}: riding={riding.Count} staying={staying.Count}");
        _visual.BeginRide(riding, staying);
    }

    /// <summary>
    /// Used for the receiving side: the windows appear at appearAt without animating in, and their
    /// content is read from readFrom rather than this preview's own region.
    /// </summary>
    public void BeginRide(
        IReadOnlyList<ManagedWindow> receives,
        IReadOnlyList<ManagedWindow> keep,
        ScreenRect readFrom,
        VisualOffset appearAt)
        => _visual.BeginRide(receives, keep, animatesReceiving: false, appearAt: appearAt, readFrom: readFrom);

    /// <summary>
    /// The ride is ended first, so the windows rest under the frame and only the kept windows stay
    /// shown.
    /// </summary>
    public void ReleaseGivenWindows(IReadOnlyList<ManagedWindow> keep)
    {
        if (IsRiding) EndRide();
        _visual.RestWindowsUnderFrame();
        _visual.Show(keep);
    }

    public void EndRide() => _visual.EndRide();

    /// <summary>
    /// Ends the ride, clears any drag offset and shows the desktop's actual windows again.
    /// </summary>
    public void CancelRide()
    {
        _visual.EndRide();
        ResetWindows();
        _visual.Show(CurrentMembership());
    }

    /// <summary>
    /// After a landed drop the desktop already holds its new windows, so its membership is shown
    /// before the windows go back under the frame.
    /// </summary>
    public void EndRideIntoMirror()
    {
        _visual.EndRide();
        _visual.Show(CurrentMembership());
        _visual.RestWindowsUnderFrame();
    }

    /// <summary>
    ///     Membership read from the desktop rather than from geometry.
    /// </summary>
    private IReadOnlyList<Window> CurrentMembership() => Desktop.Windows();

    private void ApplyPlacement(OverlayRect overlayRect)
    {
        // The 3-pixel inset leaves room for the frame around the content, so the mirror is drawn
        // inside the bounds and not flush with their edge.
        Placement = Placement.Fill(Source, overlayRect.Inset(3d));
        _visual.SetPlacement(Placement);
    }

    public void Dispose() => _visual.Dispose();
}
