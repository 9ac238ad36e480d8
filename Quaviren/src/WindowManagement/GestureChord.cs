using Quaviren.Foundation;
using Quaviren.Input;
#nullable enable

// The two-key shapes this app claims, each a 'ModifierSet' as far as 'PhysicallyHeldModifiers'
// ('Current') cares. ONLY whether a key is physically HELD, never how many times it has gone down.

namespace Quaviren.WindowManagement;




/// <summary>
/// Instances exist only as the static chords below; the private constructor keeps the set closed.
/// </summary>
internal sealed class GestureChord
{
   internal ModifierSet Required { get; }

   private GestureChord(ModifierSet required)
   {
      Required = required;
   }

   /// <summary>
   /// Ctrl and Win held, Alt and Shift not, given the argument order shared with 'AltWin'.
   /// </summary>
   public static readonly GestureChord CtrlWin = new(new ModifierSet(true, false, false, true));

   public static readonly GestureChord AltWin  = new(new ModifierSet(false, true, false, true));
}
internal static class GestureChordMatching
{
   public static bool Holds(this PhysicallyHeldModifiers @this, GestureChord chord)
   { 
      // An exact match: holding Shift or Alt as well as Ctrl+Win does not count.
      return @this.Current == chord.Required;
   }
}
