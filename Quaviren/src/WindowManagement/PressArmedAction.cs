using System;
#nullable enable


namespace Quaviren.WindowManagement;




// One press buffered until its release.
internal sealed class PressArmedAction
{
   // -- State -----------------------------------------------------

   private Action? _armed;
   public bool IsArmed => _armed != null;

   // -- Funcs -----------------------------------------------------

   public void Arm(Action action)
   {
      // A second Arm replaces the pending action; only one is ever buffered.
      _armed = action;
   }

   // Cleared BEFORE running 'runner', so a fired action can arm again.
   public bool FireInto(Action<Action> runner)
   {
      if (_armed is not {} action)
      {
         return false;
      }
      // Cleared BEFORE running, so a fired action can arm again.
      _armed = null;

      runner(action);
      return true;
   }

   public bool Fire() => FireInto(it => it());
   public void Disarm()
   {
      _armed = null;
   }
}
