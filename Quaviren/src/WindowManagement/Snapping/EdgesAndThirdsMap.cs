/*
 * Turns a click inside a rectangle into one of five cells on a three-by-three grid. The row comes
 * from how far down the click sits: the top third and the bottom third are full-width bands. The
 * middle third is split into three columns by how far across the click sits. 'CellAt' returns the
 * same static instances that 'Cells' lists.
 */
using System.Collections.Generic;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
#nullable enable


namespace Quaviren.WindowManagement.Snapping;




// A full-width band across the top third and another across the bottom third, with three equal columns in the middle third.
internal sealed class EdgesAndThirdsMap : SnapMap
{
   // -- Init ------------------------------------------------------

   private static readonly SnapMapCell TopBand = new
   (
      Column     : 0
    , Row        : 0
    , ColumnSpan    : 3
    , RowSpan       : 1
    , TargetZone : SnapZone.TopEdge
   );

   // -- State: snapping -------------------------------------------

   private static readonly SnapMapCell LeftColumn = new
   (
      Column     : 0
    , Row        : 1
    , ColumnSpan    : 1
    , RowSpan       : 1
    , TargetZone : SnapZone.LeftEdgeThird
   );

   private static readonly SnapMapCell CenterColumn = new
   (
      Column     : 1
    , Row        : 1
    , ColumnSpan    : 1
    , RowSpan       : 1
    , TargetZone : SnapZone.CenterColumnThird
   );

   private static readonly SnapMapCell RightColumn = new
   (
      Column     : 2
    , Row        : 1
    , ColumnSpan    : 1
    , RowSpan       : 1
    , TargetZone : SnapZone.RightEdgeThird
   );

   private static readonly SnapMapCell BottomBand = new
   (
      Column     : 0
    , Row        : 2
    , ColumnSpan    : 3
    , RowSpan       : 1
    , TargetZone : SnapZone.BottomEdge
   );

   /// <summary>
   /// The bands span all three columns, so five cells tile the whole three-by-three grid with no
   /// gaps.
   /// </summary>
   public override IReadOnlyList<SnapMapCell> Cells { get; } =
   [
      TopBand, LeftColumn, CenterColumn, RightColumn, BottomBand,
   ];

   // -- Funcs -----------------------------------------------------

   public override SnapMapCell? CellAt(ScreenRect mapRect, ScreenPoint click)
   {
      // The vertical position of the click as a fraction of the rectangle's height.
      var down = (click.Down - mapRect.Top) / mapRect.Height;
      // Strictly below one third goes to the top band; a click exactly on the one-third line stays
      // in the middle row. A click above the rectangle also lands here.
      if (down < OneThird)
      {
         return TopBand;
      }
      // Exactly two thirds stays in the middle row; a click below the rectangle also lands in the
      // bottom band.
      if (down > TwoThirds)
      {
         return BottomBand;
      }

      var right = (click.Right - mapRect.Left) / mapRect.Width;
      // For example, a horizontal fraction of 0.2 picks the left column, 0.5 the centre and 0.9
      // the right. Either boundary line picks the centre.
      return right < OneThird
         ? LeftColumn
         : right > TwoThirds ? RightColumn : CenterColumn;
   }

   // -- Constants -------------------------------------------------

   private const double OneThird = 1.0 / 3;

   private const double TwoThirds = 2.0 / 3;
}
