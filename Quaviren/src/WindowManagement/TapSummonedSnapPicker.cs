/*
 * Keeps at most one summoned picker, holding the window and the bounds it had when 'Summon' ran.
 * 'Summon' goes ahead only when the real desktop is on screen and a movable managed window is
 * under the cursor; otherwise it dismisses any picker already up. While a picker is up,
 * 'TryDriveWithMouse' claims every mouse event. A move updates the hover highlight, a left press
 * picks a zone, and other buttons or the wheel dismiss the picker. Overlay calls and snap requests
 * are posted to the UI thread, but '_summoned' changes at once on the calling thread.
 */
using System;
using Compze.Internals.Logging;
using Quaviren.Core.Input;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Shell;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
#nullable enable


namespace Quaviren.WindowManagement;




// A tap summons a zone picker over the window under the cursor. A left click inside it snaps that window to the zone clicked,
// any other click or a wheel turn dismisses it.
internal sealed class TapSummonedSnapPicker : IDisposable
{
   // -- Init ------------------------------------------------------

   public TapSummonedSnapPicker(
      SnapMap map
    , DesktopVisibilityChecker desktopVisibilityChecker
    , ShellSnap shellSnap
    , WindowRegistry windowRegistry
    , ISnapZoneOverlayFactory snapZoneOverlayFactory
    , IUiThread uiThread)
   {
      _map                      = map;
      _desktopVisibilityChecker = desktopVisibilityChecker;
      _shellSnap                = shellSnap;
      _windowRegistry           = windowRegistry;
      // The overlay is built from the same map 'CellAt' hit-tests, so the cells drawn match the
      // zones picked.
      _snapZones                = snapZoneOverlayFactory.Create(map);
      _uiThread                 = uiThread;
   }

   // -- State -----------------------------------------------------

   private readonly SnapMap                  _map;
   private readonly DesktopVisibilityChecker _desktopVisibilityChecker;
   private readonly ShellSnap                _shellSnap;
   private readonly ISnapZoneOverlay         _snapZones;
   private readonly IUiThread                _uiThread;
   private readonly WindowRegistry           _windowRegistry;

   /// <summary>
   /// Null means no picker is up; 'TryDriveWithMouse' then claims nothing.
   /// </summary>
   private SummonedPicker? _summoned;

   // -- Funcs -----------------------------------------------------

   public void Summon()
   {
      if (!_desktopVisibilityChecker.IsRealDesktopOnScreen
       || _windowRegistry.MovableManagedWindowAt(MouseCursor.Position) is not {} window)
      {
         // This looks up the window under the cursor a second time, only for the log message.
         Log.Debug($"tap summon declined (gesturesAllowed={_desktopVisibilityChecker.IsRealDesktopOnScreen}, over a movable window={_windowRegistry.MovableManagedWindowAt(MouseCursor.Position) is not null})");
         // A declined summon also hides a picker that was already showing.
         Dismiss();
         return;
      }

      // 'Rect' stays as captured here; hit tests use it rather than reading 'Bounds' again.
      var summoned = new SummonedPicker(window, window.Bounds);
      _summoned = summoned;

      Log.Debug($"picker summoned over '{window.Title}'");
      // Nothing is highlighted until the first move.
      ShowPicker(summoned, null);
   }
   public void Dismiss()
   {
      // A repeated dismiss posts no extra 'Hide'.
      if (_summoned is null)
      {
         return;
      }
      // Cleared before the hide is posted, so later mouse events stop being driven at once even
      // though the overlay hides later.
      _summoned = null;

      Log.Debug("picker dismissed");
      _uiThread.Post(_snapZones.Hide);
   }
   private void ShowPicker(SummonedPicker summoned, SnapMapCell? hovered)
   {
      var windowRect  = summoned.Rect;
      var isMaximized = summoned.Window.IsMaximized;
      _uiThread.Post(() => _snapZones.ShowOver(windowRect, isMaximized, hovered));
   }

   /// <summary>
   /// The return value tells whether the picker claimed the event, and 'swallow' tells whether to
   /// suppress it.
   /// </summary>
   public bool TryDriveWithMouse(MouseEvent mouseEvent, out bool swallow)
   {
      if (_summoned is not {} summoned)
      {
         swallow = false;
         return false;
      }

      swallow = DriveWithMouse(summoned, mouseEvent);
      return true;
   }
   private bool DriveWithMouse(SummonedPicker summoned, MouseEvent mouseEvent)
   {
      switch (mouseEvent.Action)
      {
         case MouseAction.Moved:
            // Highlights only while the cursor is inside the captured rect; outside it, null
            // clears the highlight. Moves are never swallowed.
            ShowPicker(summoned, summoned.Rect.Contains(mouseEvent.Position) ? _map.CellAt(summoned.Rect, mouseEvent.Position) : null);
            return false;
         case MouseAction.LeftButtonPressed:
            return PickFromClick(summoned, mouseEvent.Position);
         case MouseAction.RightButtonPressed:
         case MouseAction.MiddleButtonPressed:
         case MouseAction.WheelForward:
         case MouseAction.WheelBack:
            // The dismissing click or wheel turn is not swallowed, so it still reaches what lies
            // under the cursor.
            Dismiss();
            return false;
         default:
            return false;
      }
   }
   private bool PickFromClick(SummonedPicker summoned, ScreenPoint cursor)
   {
      // Any left press ends the picker, even one outside it.
      Dismiss();

      if (!summoned.Rect.Contains(cursor))
      {
         // A press outside the rect passes through untouched.
         return false;
      }

      // A cell without a 'TargetZone' snaps nothing, but the press is still swallowed below.
      if (_map.CellAt(summoned.Rect, cursor) is { TargetZone: {} zone })
      {
         _uiThread.Post(() => _shellSnap.Request(summoned.Window, zone, null, null));
      }

      // Swallowed so the window under the picker does not also get the press.
      return true;
   }

   // -- Teardown --------------------------------------------------

   public void Dispose() => _snapZones.Dispose();

   // -- Static ----------------------------------------------------

   private static readonly ILogger Log = CompzeLogger.For<TapSummonedSnapPicker>();

   private readonly record struct SummonedPicker(ManagedWindow Window, ScreenRect Rect);
}
