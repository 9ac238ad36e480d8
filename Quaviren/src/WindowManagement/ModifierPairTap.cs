using System;
using Compze.Internals.Logging;
using Quaviren.Core.Input.Hooks;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.Input.Injection;
#nullable enable


namespace Quaviren.WindowManagement;




// Tracks two arbitrary modifiers and reports when they're pressed and released together as a complete tap (going down together, then coming up together), minus any other key on the way.
//
//  - 'maskMenuArming' taps a masking key once both are down.
internal sealed class ModifierPairTap : IDisposable
{
   // -- Init ------------------------------------------------------

   public ModifierPairTap(
      ChordModifier firstModifier
    , ChordModifier secondModifier
    , bool maskMenuArming
    , Action onTapped
    , Action onAnyKeyPressed
    , Action onAnyKeyReleased
    , InputHookThread inputHookThread
    , ILowLevelInputHooks inputHooks
    , IInputInjector injector)
   {
      _injector        = injector;
      _firstModifier   = firstModifier;
      _secondModifier  = secondModifier;
      _maskMenuArming  = maskMenuArming;
      _onTapped        = onTapped;
      _onAnyKeyPressed = onAnyKeyPressed;
      _onAnyKeyReleased = onAnyKeyReleased;
      // Kept for deferring the mask-key injection off the hook callback.
      _inputHookThread        = inputHookThread;

      // INSTALLED LAST, dispatches from this moment.
      _hook = new KeyboardHook(OnStroke, inputHookThread, inputHooks);
   }

   // -- State: Keyboard -------------------------------------------

   private readonly ChordModifier _firstModifier;
   private readonly ChordModifier _secondModifier;
   private readonly bool _maskMenuArming;
   private readonly Action _onTapped;

   private readonly Action _onAnyKeyPressed;
   private readonly Action _onAnyKeyReleased;

   private readonly KeyboardHook _hook;

   private readonly InputHookThread _inputHookThread;
   private readonly IInputInjector _injector;

   private bool _firstDown;
   private bool _secondDown;

   private bool _watchingTap;

   // Set by any other key pressed or by 'MarkUsedByMouse', reset when both go down.
   private bool _spoiled;

   // Also the only thing that stops a stale tap from firing: an elapsed comparison, no timer.
   private long _bothHeldSinceTick;

   /// <summary>
   /// Skipped by the spoil check, so the injected mask tap cannot spoil the tap it was sent for.
   /// </summary>
   private const ushort MenuArmingMaskKey = 0xFF;
   /// <summary>
   /// Chords held longer than this count as a hold, not a tap. E.g. both down at tick 1000, one up
   /// at 1600: 600 &gt; 500, no tap.
   /// </summary>
   private const long MaxTapMilliseconds  = 500;

   // -- Funcs -----------------------------------------------------

   public void MarkUsedByMouse()
   {
      _spoiled = true;
   }

   private bool OnStroke(KeyStroke stroke)
   {
      // Both directions and never swallowed.
      if (stroke.IsPress)
      {
         // Fired for every stroke before any chord bookkeeping, so a summoned picker is dismissed
         // even by the chord keys themselves.
         _onAnyKeyPressed();
      }
      else
      {
         _onAnyKeyReleased();
      }

      // State is sampled before and after the update so only the edges where the pair joins or
      // splits start or end a watch.
      var wereBothDown = _firstDown && _secondDown;

      UpdateModifierState(stroke);

      var areBothDown = _firstDown && _secondDown;

      if (areBothDown && !wereBothDown)
      {
         BeginWatching();
      }
      else if (!areBothDown && wereBothDown)
      {
         FinishWatching();
      }
      // Any key pressed that ISN'T one of the two chord modifiers.
      else if (stroke.IsPress && !IsChordModifier(stroke.VirtualKey) && stroke.VirtualKey != MenuArmingMaskKey)
      {
         // Ordinary keys pressed while the pair is held turn the chord into a shortcut, so no tap
         // fires on release.
         _spoiled = true;
      }

      // Never suppressed.
      return false;
   }
   private void BeginWatching()
   {
      _watchingTap        = true;
      // Spoiling only counts between both going down and either coming up; earlier keys are
      // forgotten here.
      _spoiled            = false;
      _bothHeldSinceTick  = Environment.TickCount64;

      if (_maskMenuArming)
      {
         // Injected later on the hook thread rather than from inside the callback that is still
         // handling this stroke.
         _inputHookThread.Defer(MaskMenuArming);
      }
   }
   private void MaskMenuArming()
   {
      _injector.Tap(MenuArmingMaskKey, false);
   }
   private void FinishWatching()
   {
      // The tap fires on the first of the two keys to come up; the second release no longer sees
      // both down and does nothing.
      if (_watchingTap && !_spoiled && (Environment.TickCount64 - _bothHeldSinceTick) <= MaxTapMilliseconds)
      {
         _onTapped();
      }

      _watchingTap = false;
   }
   private void UpdateModifierState(KeyStroke stroke)
   {
      if (Matches(_firstModifier, stroke.VirtualKey))
      {
         // A key matches at most one modifier; the return stops it being checked against the
         // second.
         _firstDown = stroke.IsPress;
         return;
      }

      if (Matches(_secondModifier, stroke.VirtualKey))
      {
         _secondDown = stroke.IsPress;
      }
   }

   private bool IsChordModifier(int virtualKey) 
   {
      return Matches(_firstModifier,  virtualKey) || Matches(_secondModifier, virtualKey);
   }


   // Neutral OR side-specific, either is the same physical key. Only the three a gesture here actually uses, not a general mapping.
   private static bool Matches(ChordModifier modifier, int virtualKey) => modifier switch
   {
      ChordModifier.Control => virtualKey is VirtualKeyCodes.VK_CONTROL or VirtualKeyCodes.VK_LCONTROL or VirtualKeyCodes.VK_RCONTROL,
      ChordModifier.Alt     => virtualKey is VirtualKeyCodes.VK_MENU    or VirtualKeyCodes.VK_LMENU    or VirtualKeyCodes.VK_RMENU,
      ChordModifier.Windows => virtualKey is VirtualKeyCodes.VK_LWIN or VirtualKeyCodes.VK_RWIN,
      _                     => false,
   };

   // -- Teardown --------------------------------------------------

   public void Dispose() => _hook.Dispose();
}
