/*
 * An immutable key-plus-modifiers chord that round-trips through System.Text.Json via its
 * constructor and renders as readable text.
 */
using System.Text.Json.Serialization;

using Avalonia.Input;

using Quaviren.Foundation;

namespace Quaviren.Settings;

public readonly record struct KeyChord
{
    /// <summary>
    /// System.Text.Json matches constructor parameters to properties by name, so renaming either
    /// side breaks deserialization.
    /// </summary>
    [JsonConstructor]
    public KeyChord(bool ctrl, bool win, bool alt, bool shift, Key key) =>
        (Ctrl, Win, Alt, Shift, Key) = (ctrl, win, alt, shift, key);

    public bool Ctrl { get; }

    public bool Win { get; }

    public bool Alt { get; }

    public bool Shift { get; }

    public Key Key { get; }

    /// <summary>
    /// Key.None marks an unset chord; derived values are ignored so only the five stored fields
    /// reach JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsBound => Key != Key.None;

    /// <summary>
    /// A stroke matches only with exactly these modifiers held, so Ctrl+Shift+Left never triggers
    /// Ctrl+Left.
    /// </summary>
    [JsonIgnore]
    public ModifierSet Modifiers => new(Ctrl, Alt, Shift, Win);

    public static KeyChord CtrlWin(Key key) => new(ctrl: true, win: true, alt: false, shift: false, key);

    public static KeyChord CtrlAlt(Key key) => new(ctrl: true, win: false, alt: true, shift: false, key);

    public override string ToString()
    {
        // An unbound chord prints "(unbound)" even if modifier flags are set.
        if (!IsBound)
        {
            return "(unbound)";
        }

        // Modifiers always print in Ctrl, Win, Alt, Shift order; CtrlAlt(Key.K) yields
        // "Ctrl+Alt+K".
        var s = "";
        if (Ctrl)
        {
            s += "Ctrl+";
        }

        if (Win)
        {
            s += "Win+";
        }

        if (Alt)
        {
            s += "Alt+";
        }

        if (Shift)
        {
            s += "Shift+";
        }

        return s + Key;
    }
}
