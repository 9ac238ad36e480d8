using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowManagement.Dragging;

/// <summary>
/// A move or resize being performed, given whatever knowledge was gathered at <c>capture</c> time
/// (what got grabbed, and where within it) and asked to follow the cursor from then on.
/// <see cref="WindowMoveDrag"/> and <see cref="WindowResizeDrag"/> are the two concrete cases. The
/// cursor is followed only as far as <c>confinedTo</c> reaches, so a drag that leaves the region it
/// works in (a preview's mirrored region, or the virtual screen) never carries the window out of it.
/// </summary>
internal abstract class WindowDrag(ManagedWindow window, ScreenRect confinedTo)
{
    public ManagedWindow Window { get; } = window;

    public abstract void FollowTo(ScreenPoint cursor);

    /// <summary>The cursor, kept inside the region the drag works in.</summary>
    protected ScreenPoint Confined(ScreenPoint cursor) => confinedTo.ClampInterior(cursor);
}

internal sealed class WindowMoveDrag : WindowDrag
{
    /// <summary>
    /// The window's corner follows the cursor by this fixed offset, so the point grabbed stays
    /// under the cursor.
    /// </summary>
    public WindowMoveDrag(ManagedWindow window, ScreenOffset grabOffset, ScreenRect confinedTo) : base(window, confinedTo) => _grabOffset = grabOffset;

    /// <summary>
    /// The offset from the cursor to the window's top-left corner, captured at <c>capture</c> time (the
    /// same press that grabbed the window). Following the cursor is then just placing that corner
    /// wherever the cursor now is, offset from it by the same amount.
    /// </summary>
    private readonly ScreenOffset _grabOffset;

    public override void FollowTo(ScreenPoint cursor) => WindowPlacementOperations.MoveTo(Window, Confined(cursor) + _grabOffset);
}

/// <summary>
/// Each step resizes from the bounds at grab time by the cursor's total travel, so steps do not
/// accumulate rounding or clamping.
/// </summary>
internal sealed class WindowResizeDrag(ManagedWindow window, ResizeGrip grip, ScreenRect startBounds, ScreenPoint grabCursor, ScreenRect confinedTo) : WindowDrag(window, confinedTo)
{
    private readonly ResizeGrip _grip = grip;
    private readonly ScreenRect _startBounds = startBounds;
    private readonly ScreenPoint _grabCursor = grabCursor;

    public override void FollowTo(ScreenPoint cursor) => WindowPlacementOperations.SetBounds(Window, _grip.Resize(_startBounds, Confined(cursor) - _grabCursor));
}
