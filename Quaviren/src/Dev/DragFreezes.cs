using Quaviren.Geometry.CoordinateSystems.OverlaySpace;

namespace Quaviren.Dev;

/// <summary>
/// The harness's freeze frames (<c>--panel-drag</c>, <c>--window-drag</c>, <c>--settle-drop</c>): a drag or a drop's
/// settle started on the open grid and left standing part-way, so a capture (see <see cref="TriggerFileCapturePump"/>)
/// catches it. Each kind of grid drives its own drag affordances.
/// </summary>
internal abstract class DragFreezes
{
    /// <summary>
    /// How far a frozen drag has carried what it rides from the grab: clear of the spot it was grabbed at, well short of
    /// the neighbouring preview.
    /// </summary>
    protected static OverlayOffset RideOffset => new(48, 32);

    /// <summary>One monitor's panel of a desktop, lifted and carried <see cref="RideOffset"/> from its grab.</summary>
    public abstract void FreezeMidPanelDrag();

    /// <summary>One window group, riding <see cref="RideOffset"/> from its grab.</summary>
    public abstract void FreezeMidWindowDrag();

    /// <summary>A drop released over its target, its settle gliding the arriving window into place.</summary>
    public abstract void FreezeMidSettleDrop();

    /// <summary>
    /// Where a drag from <paramref name="source"/> to <paramref name="target"/> is released, measured from the source's
    /// allocation: two thirds of the way across, so the settle still has a third of the way to glide.
    /// </summary>
    public static OverlayOffset SettleReleaseDelta(OverlayRect source, OverlayRect target)
    {
        var across = target.TopLeft - source.TopLeft;
        return new OverlayOffset(across.Right * 2 / 3, across.Down * 2 / 3);
    }
}
