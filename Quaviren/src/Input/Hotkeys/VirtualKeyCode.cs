using System;
using Avalonia.Input;

namespace Quaviren.Input.Hotkeys;

/// <summary>
/// Windows virtual-key codes (winuser.h) for the keys a chord can name. The
/// low-level hook reports raw virtual keys; the app hook reports Avalonia
/// keys; a chord stores codes, and each source translates here.
/// </summary>
internal static class VirtualKeyCode
{
    /// <summary>
    /// Only what the shortcut recorder can capture — an Avalonia key with no
    /// virtual key yet simply is not bindable.
    /// </summary>
    public static int Of(Key key) => key switch
    {
        Key.None => 0x00,
        Key.Cancel => 0x03,
        >= Key.A and <= Key.Z => 'A' + (key - Key.A),
        >= Key.D0 and <= Key.D9 => '0' + (key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => 0x60 + (key - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => 0x70 + (key - Key.F1),
        >= Key.LeftShift and <= Key.LaunchApplication2 => 0xA0 + (key - Key.LeftShift),
        Key.Back => 0x08,
        Key.Tab => 0x09,
        Key.Clear => 0x0C,
        Key.Enter => 0x0D,
        Key.Pause => 0x13,
        Key.CapsLock => 0x14,
        Key.Escape => 0x1B,
        Key.Space => 0x20,
        Key.PageUp => 0x21,
        Key.PageDown => 0x22,
        Key.End => 0x23,
        Key.Home => 0x24,
        Key.Left => 0x25,
        Key.Up => 0x26,
        Key.Right => 0x27,
        Key.Down => 0x28,
        Key.Select => 0x29,
        Key.Print => 0x2A,
        Key.Execute => 0x2B,
        Key.PrintScreen => 0x2C,
        Key.Insert => 0x2D,
        Key.Delete => 0x2E,
        Key.Help => 0x2F,
        Key.LWin => 0x5B,
        Key.RWin => 0x5C,
        Key.Apps => 0x5D,
        Key.Sleep => 0x5F,
        Key.Multiply => 0x6A,
        Key.Add => 0x6B,
        Key.Separator => 0x6C,
        Key.Subtract => 0x6D,
        Key.Decimal => 0x6E,
        Key.Divide => 0x6F,
        Key.NumLock => 0x90,
        Key.Scroll => 0x91,
        Key.OemSemicolon => 0xBA,
        Key.OemPlus => 0xBB,
        Key.OemComma => 0xBC,
        Key.OemMinus => 0xBD,
        Key.OemPeriod => 0xBE,
        Key.OemQuestion => 0xBF,
        Key.OemTilde => 0xC0,
        Key.AbntC1 => 0xC1,
        Key.AbntC2 => 0xC2,
        Key.OemOpenBrackets => 0xDB,
        Key.OemPipe => 0xDC,
        Key.OemCloseBrackets => 0xDD,
        Key.OemQuotes => 0xDE,
        Key.Oem8 => 0xDF,
        Key.OemBackslash => 0xE2,
        _ => throw new ArgumentOutOfRangeException(nameof(key), key,
            "No virtual-key mapping — a chord should never have captured this key.")
    };
}
