using Vanara.PInvoke;
using static Vanara.PInvoke.User32;
using Quaviren.Foundation;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Core.Input
{
    /// <summary>
    /// Point-in-time state of the keyboard, read through the input provider seam — the gate
    /// around modifier checks, so callers never spell out a platform key map. What's down NOW;
    /// per-stroke modifier state inside a hook is the stroke's own <see cref="ModifierSet"/>,
    /// never this.
    /// </summary>
    public static class KeyState
    {
        /// <summary>
        /// Whether <paramref name="key"/> is down NOW, as the input provider reports it.
        /// </summary>
        public static bool IsDown(ModifierKey key) => IInputState.Current.IsKeyDown((int)key);
    }

    /// <summary>
    /// Point-in-time state of the mouse cursor, through the same input provider seam as
    /// <see cref="KeyState"/>. Polled reads of "right now" — event handlers read the position
    /// their event already carries instead; this serves polling code, where no event names
    /// the cursor. The <c>POINT</c> the seam returns converts here into a
    /// <see cref="ScreenPoint"/>.
    /// </summary>
    public static class MouseCursor
    {
        /// <summary>
        /// The cursor's position RIGHT NOW, in virtual-screen space.
        /// </summary>
        public static ScreenPoint Position
        {
            get
            {
                var point = IInputState.Current.CursorPosition();
                return new ScreenPoint(point.X, point.Y);
            }
        }
    }
}
