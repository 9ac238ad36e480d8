using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;

namespace Quaviren.WindowManagement.Dragging;

/// <summary>
/// A move or resize a <see cref="WindowDragController"/> is performing, given whatever knowledge it
/// gathered at <c>capture</c> time (what got grabbed, and where within it) and asked to follow the
/// cursor from then on. <see cref="WindowMoveDrag"/> and <see cref="WindowResizeDrag"/> are the two
/// concrete cases.
/// </summary>
internal abstract class WindowDrag(ManagedWindow window)
{
    protected ManagedWindow Window { get; } = window;

    public abstract void FollowTo(ScreenPoint cursor);
}

internal sealed class WindowMoveDrag : WindowDrag
{
    /// <summary>
    /// The window's corner follows the cursor by this fixed offset, so the point grabbed stays
    /// under the cursor.
    /// </summary>
    public WindowMoveDrag(ManagedWindow window, ScreenOffset grabOffset) : base(window) => _grabOffset = grabOffset;

    /// <summary>
    /// The offset from the cursor to the window's top-left corner, captured at <c>capture</c> time (the
    /// same press that grabbed the window). Following the cursor is then just placing that corner
    /// wherever the cursor now is, offset from it by the same amount.
    /// </summary>
    private readonly ScreenOffset _grabOffset;

    public override void FollowTo(ScreenPoint cursor) => WindowPlacementOperations.MoveTo(Window, cursor + _grabOffset);
}

/// <summary>
/// Each step resizes from the bounds at grab time by the cursor's total travel, so steps do not
/// accumulate rounding or clamping.
/// </summary>
internal sealed class WindowResizeDrag(ManagedWindow window, ResizeGrip grip, ScreenRect startBounds, ScreenPoint grabCursor) : WindowDrag(window)
{
    private readonly ResizeGrip _grip = grip;
    private readonly ScreenRect _startBounds = startBounds;
    private readonly ScreenPoint _grabCursor = grabCursor;

    public override void FollowTo(ScreenPoint cursor) => WindowPlacementOperations.SetBounds(Window, _grip.Resize(_startBounds, cursor - _grabCursor));
}
