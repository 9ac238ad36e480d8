using System;
using Compze.Internals.Logging;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Foundation;
using Quaviren.Input;
using Quaviren.Shell;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.Input.Injection;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
#nullable enable


namespace Quaviren.WindowManagement;




// Ctrl+Win held over a window: a left click snaps that window to the zone under the click, picked from where in the window it landed.
// A bare Ctrl+Win tap summons a picker over the window under the cursor instead.
internal sealed partial class CtrlWinWindowGestures : IDisposable
{
   // -- Init ------------------------------------------------------

   public CtrlWinWindowGestures(
      DesktopVisibilityChecker desktopVisibilityChecker
    , InputHookThread inputHookThread
    , ILowLevelInputHooks inputHooks
    , IInputInjector inputInjector
    , ShellSnap shellSnap
    , PhysicallyHeldModifiers physicallyHeldModifiers
    , WindowRegistry windowRegistry
    , ISnapZoneOverlayFactory snapZoneOverlayFactory
    , IUiThread uiThread)
   {
      _uiThread = uiThread;

      _desktopVisibilityChecker = desktopVisibilityChecker;
      _shellSnap                = shellSnap;
      _physicallyHeldModifiers  = physicallyHeldModifiers;
      _windowRegistry           = windowRegistry;

      _snapPicker = new TapSummonedSnapPicker(_map, desktopVisibilityChecker, shellSnap, windowRegistry, snapZoneOverlayFactory, uiThread);

      _tap = new ModifierPairTap(
          firstModifier  : ChordModifier.Control
        , secondModifier : ChordModifier.Windows
        , maskMenuArming : false
        , onTapped       : _snapPicker.Summon
        , onAnyKeyPressed: _snapPicker.Dismiss
        , onAnyKeyReleased: shellSnap.NotifyKeyReleased
        , inputHookThread   : inputHookThread
        , inputHooks        : inputHooks
        , injector          : inputInjector);

      // Owned, disposed in 'Shutdown'.
      _hook = inputHooks.InstallMouseHook(inputHookThread, OnMouseEvent);
   }

   // -- State: mouse ----------------------------------------------

   private readonly TapSummonedSnapPicker     _snapPicker;
   private readonly ModifierPairTap           _tap;
   private readonly IUiThread                 _uiThread;
   private readonly EdgesAndThirdsMap         _map  = new EdgesAndThirdsMap();
   private readonly PressArmedAction   _middleClick = new();

   private readonly DesktopVisibilityChecker  _desktopVisibilityChecker;
   private readonly ShellSnap                 _shellSnap;
   private readonly PhysicallyHeldModifiers   _physicallyHeldModifiers;
   private readonly WindowRegistry            _windowRegistry;
   private readonly IDisposable               _hook;

   // Armed on 'LButtonDown' over a window, fires on 'LButtonUp'.
   private LeftPress? _pressed;

   private bool _shutDown;

   // -- Funcs -----------------------------------------------------

   // A summoned picker gets first pick of every mouse event.
   private bool OnMouseEvent(MouseEvent it)
   {
      // The picker only claims an event while it is summoned; once it takes one, its swallow
      // verdict stands and the snap gestures never see that event.
      var took = _snapPicker.TryDriveWithMouse(it, out var swallow);
      // Returning true swallows the event, so a press armed here never reaches the window beneath
      // it.
      var result = took ? swallow : HandleGesture(it);
      LogMouseEvent(it, result, took);
      return result;
   }
   private bool HandleGesture(MouseEvent it)
   {
      return it.Action switch
      {
         MouseAction.LeftButtonPressed    => ArmSnapClick(it.Position)
       , MouseAction.LeftButtonReleased   => ReleaseSnapClick()
       , MouseAction.MiddleButtonPressed  => ArmMiddleClick(it.Position)
       , MouseAction.MiddleButtonReleased => FireMiddleClick()
       , _                      => false,
      };
   }

   private bool ArmSnapClick(ScreenPoint cursor)
   {
      // Null when something is already armed, the real desktop isn't showing, Ctrl+Win isn't held
      // exactly, or no movable managed window lies under the cursor; the press then passes through
      // untouched.
      var target = GestureTargetAt(cursor);
      if (target == null)
      {
         return false;
      }

      // The press point, not the release point, picks the zone, so dragging before letting go
      // changes nothing.
      _pressed = new LeftPress(target, cursor);

      // A click spoils the Ctrl+Win tap, so letting go of the chord afterwards summons no picker.
      _tap.MarkUsedByMouse();

      return true;
   }
   private bool ReleaseSnapClick()
   {
      // A release with nothing armed belongs to someone else and passes through.
      if (_pressed is not {} press)
      {
         return false;
      }
      // Cleared before the zone lookup so the next press can arm even when this one maps to no
      // zone.
      _pressed = null;

      // Bounds are read at release time, so a window that moved while the button was down is
      // mapped with its new rectangle.
      if (_map.CellAt(press.Window.Bounds, press.Origin) is { TargetZone: {} zone })
      {
         // The snap request runs later on the UI thread, never inside the hook callback.
         Defer(() => _shellSnap.Request(press.Window, zone, null, null));
      }

      // Claimed the release whether a zone was found or not, the press was ours.
      return true;
   }
   private bool FireMiddleClick()
   { 
      // Returns false when nothing is armed, letting an unclaimed middle release through.
      return _middleClick.FireInto(Defer);
   }

   // The window under the cursor worth DOING something with, for 'ArmSnapClick'.
   private ManagedWindow? GestureTargetAt(ScreenPoint cursor)
   {
      // Only the FIRST press of a gesture arms one. A second press arriving while something IS already armed is ignored.
      if (_pressed is not null || _middleClick.IsArmed

         || !_desktopVisibilityChecker.IsRealDesktopOnScreen
         || !_physicallyHeldModifiers.Holds(GestureChord.CtrlWin))
      {
         return null;
      }

      // Null when no movable managed window is there.
      return _windowRegistry.MovableManagedWindowAt(cursor);
   }
   private void Defer(Action change)
   {
      // Hook callbacks must return quickly, so window changes are posted to the UI thread.
      _uiThread.Post(change);
   }

   // -- Teardown --------------------------------------------------

   public void Shutdown()
   {
      // Shutdown and Dispose both land here; the flag makes a second call a no-op.
      if (_shutDown)
      {
         return;
      }
      _shutDown = true;

      // The mouse hook goes first so no event reaches the picker after it has been disposed.
      _hook.Dispose();
      _tap.Dispose();

      _snapPicker.Dispose();
   }
   public void Dispose() => Shutdown();

   // -- Static ----------------------------------------------------

   private static readonly ILogger Log = CompzeLogger.For<CtrlWinWindowGestures>();
}
