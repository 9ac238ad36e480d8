using System.Collections.Generic;
using Quaviren.Desktops;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;

namespace Quaviren.Overlay.Interaction;

/// <summary>
/// A committed drop between desktops: the desktop the unit was dragged from, the desktop it
/// was dropped on, where the drag was grabbed and released, the unit carried, and whether the
/// drop swaps the target unit back to the source.
/// </summary>
public readonly record struct DesktopDrop(
    Desktop Source,
    Desktop Target,
    ScreenPoint GrabbedAt,
    ScreenPoint ReleasedAt,
    DragUnit Unit,
    bool Swap);

/// <summary>
/// Per-side outcomes of one committed drop: the arrivals on the target and the arrivals on the
/// source.
/// </summary>
public readonly record struct DropOutcome(DropArrivals Target, DropArrivals Source)
{
    /// <summary>
    /// Both sides are empty, meaning the drop moved no windows on either desktop.
    /// </summary>
    public static readonly DropOutcome None = new(DropArrivals.None, DropArrivals.None);
}

/// <summary>
/// One unit's arrival, per side of a drag commit: WHICH windows the unit carries and the
/// TRANSLATION its own displacement leg delivers.
/// </summary>
public readonly record struct DropArrivals(
    IReadOnlyList<ManagedWindow> Windows,
    ScreenOffset SettleTranslation)
{
    /// <summary>
    /// No windows and a zero translation, so Count is 0 and nothing moves.
    /// </summary>
    public static readonly DropArrivals None = new([], default);

    public IReadOnlyList<ManagedWindow> Windows { get; init; } = Windows;

    /// <summary>Translation of the unit's own displacement leg.</summary>
    public ScreenOffset SettleTranslation { get; init; } = SettleTranslation;

    /// <summary>
    /// Windows is null on a default-constructed DropArrivals, so Count throws there; use None for
    /// an empty side.
    /// </summary>
    public int Count => Windows.Count;
}
