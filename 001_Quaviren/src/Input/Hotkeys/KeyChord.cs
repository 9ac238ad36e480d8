using System.Text.Json.Serialization;

using Avalonia.Input;

using Quaviren.Input.Hooks;

namespace Quaviren.Input.Hotkeys;

public readonly record struct KeyChord(bool Ctrl, bool Alt, bool Shift, bool Win, Key Key)
{
    [JsonIgnore]
    public bool IsBound => Key != Key.None;

    [JsonIgnore]
    public int VirtualKey => VirtualKeyCode.Of(Key);

    public static KeyChord CtrlWin(Key key) => new(Ctrl: true, Alt: false, Shift: false, Win: true, key);

    public static KeyChord CtrlAlt(Key key) => new(Ctrl: true, Alt: true, Shift: false, Win: false, key);

    /// <summary>
    /// Modifiers must match exactly, so Ctrl+Shift+Left never triggers Ctrl+Left, and an unbound
    /// chord matches no stroke.
    /// </summary>
    public bool Matches(KeyStroke stroke) =>
        IsBound &&
        stroke.VirtualKey == VirtualKey &&
        stroke.Ctrl == Ctrl &&
        stroke.Alt == Alt &&
        stroke.Shift == Shift &&
        stroke.Win == Win;

    public override string ToString()
    {
        if (!IsBound)
        {
            return "(unbound)";
        }

        // The order is always Ctrl, Win, Alt, Shift, so CtrlWin(Key.Left) shows as
        // "Ctrl+Win+Left".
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
