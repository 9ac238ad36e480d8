using System.Collections.Generic;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowManagement.Snapping;

/// <summary>A layout of <see cref="SnapMapCell"/>s over a virtual screen point space.</summary>
internal abstract class SnapMap {
    /// <summary>
    /// A zero-size rectangle at the origin, used when a cell has nothing to draw.
    /// </summary>
    protected static readonly ScreenRect NothingLit = new(new ScreenPoint(0, 0), new ScreenSize(0, 0));

    /// <summary>The cell under <paramref name="click"/>, or <c>null</c> for a miss. A cell's own area need not partition <paramref name="mapRect"/>: maps whose cells overlap fix their own precedence in their override.</summary>
    public abstract SnapMapCell? CellAt(ScreenRect mapRect, ScreenPoint click);

    /// <summary>Every cell of this map.</summary>
    public abstract IReadOnlyList<SnapMapCell> Cells { get; }

    /// <summary>The region that <paramref name="cell"/> shows: by default its target zone's unit region, or an empty rectangle for a cell without a target zone.</summary>
    public virtual ScreenRect PictureOf(SnapMapCell cell, bool targetWindowIsMaximized) => cell.TargetZone is { } zone ? zone.UnitRegion : NothingLit;
}
