using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using Quaviren.Overlay.Composition;
using Quaviren.Overlay.Composition.Chrome;
using Quaviren.Settings;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions.Composition;

/// <summary>
/// The live affordances of a monitor drag: the dragged region carrying its windows along,
/// the highlight under the pointer, and - once released - the apparatus settling the two
/// previews back into the desktop's own allocation before the cloud re-grids.
/// </summary>
internal sealed class DragAffordances : IDisposable
{
    private readonly GridScene _scene;
    private readonly FocusRing _focusRing;
    private readonly DropSettle _dropSettle;
    private readonly VirtualScreen _screen;
    private readonly IOverlayConfiguration _overlayConfiguration;
    private readonly CompositionDevice _compositionDevice;

    public DragAffordances(
        GridScene scene, FocusRing focusRing, VirtualScreen screen, IOverlayConfiguration overlayConfiguration,
        CompositionDevice compositionDevice, IUiThread uiThread)
    {
        _scene = scene;
        _focusRing = focusRing;
        _screen = screen;
        _overlayConfiguration = overlayConfiguration;
        _compositionDevice = compositionDevice;
        _dropSettle = new DropSettle(scene, screen, compositionDevice, uiThread);
    }

    /// Whether a drop is still in flight - its glide or its uncover has not yet landed.
    public bool HasUnlandedDrop => _dropSettle.HasUnlandedDrop;

    /// Lands an in-flight drop outright, shedding its cover and running its move.
    public void Flush() => _dropSettle.Flush();

    /// A subset rides its windows from the grab; a whole desktop lifts.
    public void BeginDrag(DesktopMonitorListPreview preview, DragUnit unit, OverlayPoint grabPoint)
    {
        // The grab monitor is read from the preview's screen point under the grab, matching what
        // DropPlan picks as the riding set.
        if (unit.RidesSubset)
            preview.BeginRide(unit.RidingFrom(preview.Desktop, _screen.MonitorAt(preview.ScreenPointAt(grabPoint))));
        else
            preview.LiftForDrag();

        // Ring first, then the preview, so the dragged preview ends above the ring.
        _scene.BringToFront(_focusRing);
        _scene.BringToFront(preview.Visual);

        // Nothing shows until the commit; each tick below commits too.
        _compositionDevice.Commit();
    }

    /// Every tick drives the dragged region's windows in lockstep and highlights the target.
    public void DragMove(DesktopMonitorListPreview dragged, OverlayOffset delta, DesktopMonitorListPreview? target)
    {
        dragged.DragWindowsBy(delta);

        if (target is null)
            _focusRing.Hide();
        else
            _focusRing.Show(target.Bounds);

        _compositionDevice.Commit();
    }

    public void EndDrag(DesktopMonitorListPreview dragged)
    {
        // A riding subset and a lifted whole desktop are undone differently.
        if (dragged.IsRiding)
            dragged.CancelRide();
        else
            dragged.ResetWindows();

        _focusRing.Hide();
        _compositionDevice.Commit();
    }

    /// The release, played round both previews at once: each glides the windows it receives
    /// from the other. Then <paramref name="move"/> runs beneath the settle's covers once the
    /// glide has played, or at once when nothing glides.
    public void SettleDrop(
        DesktopMonitorListPreview source, DesktopMonitorListPreview target, DropOutcome outcome,
        OverlayOffset releaseDelta, Action move)
    {
        // How far apart the two previews' allocations are, e.g. target at (400,0) and source at
        // (0,0) gives (400,0).
        var allocationDelta = target.Bounds.TopLeft - source.Bounds.TopLeft;

        // The target is raised so windows gliding into it show above the source.
        _scene.BringToFront(target.Visual);

        // The target's glide starts where the release left the dragged windows, measured from the
        // target's allocation: a release delta of (420,10) with the allocation delta above starts
        // at (20,10).
        GlidePreview(target, outcome.Target, outcome.Source.Windows, source,
            releaseDelta.Minus(allocationDelta));
        // The swapped-back windows start from the target's allocation, one allocation delta away.
        GlidePreview(source, outcome.Source, outcome.Target.Windows, target, allocationDelta);

        _focusRing.Hide();
        _compositionDevice.Commit();

        // Neither preview received anything, so no covers are needed and the move runs at once.
        if (!_dropSettle.HasGliding)
        {
            move();
            return;
        }

        // A disabled animation still arms with zero glide, so the move still runs under covers.
        _dropSettle.Arm(move, _overlayConfiguration.WindowDropSettleAnimates
            ? _overlayConfiguration.WindowDropSettle.Duration
            : TimeSpan.Zero);
    }

    /// A drop within the dragged preview's own desktop: its windows settle where the move
    /// puts them, and <paramref name="move"/> runs beneath the settle.
    public void SettleMonitorMove(
        DesktopMonitorListPreview dragged, DropArrivals moved, OverlayOffset releaseDelta, Action move)
    {
        SettleDraggedPreview(dragged, releaseDelta,
            SettleRest(moved.SettleDisplacement, into: dragged, from: dragged), move);
    }

    /// A drop that ends where the drag began settles back to rest.
    public void SettleBack(DesktopMonitorListPreview dragged, OverlayOffset releaseDelta)
    {
        SettleDraggedPreview(dragged, releaseDelta, default, null);
    }

    /// One preview's glide: while it plays, the preview shows every window but those the other
    /// glide departs, while windows arriving from that glide ride in. A preview that receives
    /// nothing just releases what it gave.
    private void GlidePreview(
        DesktopMonitorListPreview preview, DropArrivals receives, IReadOnlyList<ManagedWindow> gives,
        DesktopMonitorListPreview comingFrom, OverlayOffset releaseDelta)
    {
        // Windows neither given away nor received stay visible during the glide.
        var remains = preview.Desktop.Windows().Where(window => !gives.Contains(window) && !receives.Windows.Contains(window)).ToList();

        if (receives.Count == 0)
        {
            preview.ReleaseGivenWindows(remains);
            return;
        }

        var animates = _overlayConfiguration.WindowDropSettleAnimates;
        var restingDisplacement = SettleRest(receives.SettleDisplacement, preview, comingFrom);
        // Without animation the windows start at rest and do not move.
        var displacement = animates ? preview.ToMirroredRegionOffset(releaseDelta) : restingDisplacement;

        preview.BeginRide(receives.Windows, remains, comingFrom.MirroredRegion, displacement);

        if (animates)
            preview.AnimateWindowsToRest(displacement, restingDisplacement, _overlayConfiguration.WindowDropSettle);

        _dropSettle.Add(preview);
    }

    /// The same round for a region that slides back rather than into another: the windows
    /// animate to <paramref name="rest"/>. <paramref name="move"/>, when there is one, runs
    /// beneath the cover.
    private void SettleDraggedPreview(
        DesktopMonitorListPreview dragged, OverlayOffset releaseDelta,
        MirroredRegionOffset rest, Action? move)
    {
        // Without animation the move runs first, then the drag ends with no cover.
        if (!_overlayConfiguration.WindowDropSettleAnimates)
        {
            move?.Invoke();
            EndDrag(dragged);
            return;
        }

        dragged.AnimateWindowsToRest(dragged.ToMirroredRegionOffset(releaseDelta), rest, _overlayConfiguration.WindowDropSettle);
        // This preview's ride is shed when the settle lands.
        _dropSettle.Add(dragged);
        _dropSettle.Arm(move, _overlayConfiguration.WindowDropSettle.Duration);

        _focusRing.Hide();
        _compositionDevice.Commit();
    }

    /// <paramref name="moveDisplacement"/> is where the move puts a window; the resting
    /// displacement relative to <paramref name="from"/> keeps the windows' relation to the
    /// region they were released on.
    private static MirroredRegionOffset SettleRest(
        ScreenOffset moveDisplacement, DesktopMonitorListPreview into, DesktopMonitorListPreview from)
        => MirroredRegionConversions.ToMirroredRegionOffset(
            moveDisplacement.Minus(into.MirroredRegion.TopLeft - from.MirroredRegion.TopLeft));

    public void Dispose() => _dropSettle.Dispose();
}
