/*
 * A keystroke matches a chord only if the chord is bound, the keys agree and the modifiers are
 * exactly equal.
 */
using Quaviren.Core.Input.Hooks;
using Quaviren.Settings;

namespace Quaviren.Input.Hotkeys;

internal static class KeyStrokeChordMatching
{
    public static bool Matches(this KeyStroke stroke, KeyChord chord)
    {
        return chord.IsBound
               && stroke.VirtualKey == VirtualKeyCode.Of(chord.Key)
               && stroke.Modifiers == chord.Modifiers;
    }
}
