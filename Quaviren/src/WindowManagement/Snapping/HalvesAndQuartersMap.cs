using System;
using System.Collections.Generic;
using System.Linq;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
#nullable enable


namespace Quaviren.WindowManagement.Snapping;




// The standing map: one cell per 'SnapCell', nothing merged, nothing held back.
internal sealed class HalvesAndQuartersMap : SnapMap
{
   // -- State: snapping -------------------------------------------

   public override IReadOnlyList<SnapMapCell> Cells { get; } =
   (
      from column in Enum.GetValues<SnapCellColumn>()
      from row    in Enum.GetValues<SnapCellRow>()
      select new SnapMapCell(Column: (int)column, Row: (int)row, ColumnSpan: 1, RowSpan: 1, TargetZone: new SnapCell(column, row).TargetZone)
   ).ToArray();

   // -- Funcs -----------------------------------------------------

   public override SnapMapCell? CellAt(ScreenRect mapRect, ScreenPoint click)
   {
      // The grid position and zone come from 'SnapCell', so this cell is built fresh per call
      // rather than taken from 'Cells'.
      var cell = SnapCell.For(mapRect, click);
      return new SnapMapCell((int)cell.Column, (int)cell.Row, ColumnSpan: 1, RowSpan: 1, cell.TargetZone);
   }

   // The centre cell pictures the whole monitor, or a centred floating window when the target is already maximized.
   public override ScreenRect PictureOf(SnapMapCell cell, bool targetWindowIsMaximized)
   {
      // Only the cell at column 1, row 1 is pictured differently; all others use the base picture.
      if (!IsCentre(cell))
      {
         return base.PictureOf(cell, targetWindowIsMaximized);
      }

      // Picking the centre on an already maximized window shows the floating result, not another
      // maximize.
      return targetWindowIsMaximized
         ? ManagedWindow.CenteredFloatingUnitRegion
         : SnapZone.Maximized.UnitRegion;
   }

   private static bool IsCentre(SnapMapCell cell) => cell is
   {
      Column : 1,
      Row    : 1,
   };
}
