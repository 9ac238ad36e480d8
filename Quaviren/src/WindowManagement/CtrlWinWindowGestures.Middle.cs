using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowManagement;

internal sealed partial class CtrlWinWindowGestures
{
   // A middle press over a window with Ctrl+Win held is held back until its release, which fires it.
   private bool ArmMiddleClick(ScreenPoint cursor)
   {
      var target = GestureTargetAt(cursor);
      if (target == null)
      {
         return false;
      }

      _middleClick.Arm(MiddleClickAction.For(target));
      // A click spoils the Ctrl+Win tap, so letting go of the chord afterwards summons no picker.
      _tap.MarkUsedByMouse();
      return true;
   }

   // Moves are many, so they go to the trace level; every button and wheel event to debug.
   private static void LogMouseEvent(MouseEvent it, bool swallowed, bool pickerTookIt)
   {
      var line = $"mouse {it.Action} at {it.Position.Right},{it.Position.Down}: {(swallowed ? "swallowed" : "passed on")}{(pickerTookIt ? " (picker)" : "")}";
      if (it.Action == MouseAction.Moved) Log.Trace(line);
      else Log.Debug(line);
   }
}
