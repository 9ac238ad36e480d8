// Stand-in for the keyboard's key names: the Win32 VK_* names without the prefix, for the device lines.
using System.Globalization;

namespace Vanara.Windows.Devices;

internal static class VirtualKeyNames
{
    private static readonly Dictionary<string, int> Names = Build();

    private static Dictionary<string, int> Build()
    {
        var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["LBUTTON"] = 0x01, ["RBUTTON"] = 0x02, ["CANCEL"] = 0x03, ["MBUTTON"] = 0x04,
            ["BACK"] = 0x08, ["TAB"] = 0x09, ["CLEAR"] = 0x0C, ["RETURN"] = 0x0D,
            ["SHIFT"] = 0x10, ["CONTROL"] = 0x11, ["MENU"] = 0x12, ["PAUSE"] = 0x13, ["CAPITAL"] = 0x14,
            ["ESCAPE"] = 0x1B, ["SPACE"] = 0x20, ["PRIOR"] = 0x21, ["NEXT"] = 0x22, ["END"] = 0x23, ["HOME"] = 0x24,
            ["LEFT"] = 0x25, ["UP"] = 0x26, ["RIGHT"] = 0x27, ["DOWN"] = 0x28, ["SELECT"] = 0x29, ["PRINT"] = 0x2A,
            ["EXECUTE"] = 0x2B, ["SNAPSHOT"] = 0x2C, ["INSERT"] = 0x2D, ["DELETE"] = 0x2E, ["HELP"] = 0x2F,
            ["LWIN"] = 0x5B, ["RWIN"] = 0x5C, ["APPS"] = 0x5D, ["SLEEP"] = 0x5F,
            ["MULTIPLY"] = 0x6A, ["ADD"] = 0x6B, ["SEPARATOR"] = 0x6C, ["SUBTRACT"] = 0x6D, ["DECIMAL"] = 0x6E, ["DIVIDE"] = 0x6F,
            ["NUMLOCK"] = 0x90, ["SCROLL"] = 0x91,
            ["LSHIFT"] = 0xA0, ["RSHIFT"] = 0xA1, ["LCONTROL"] = 0xA2, ["RCONTROL"] = 0xA3, ["LMENU"] = 0xA4, ["RMENU"] = 0xA5,
            ["VOLUME_MUTE"] = 0xAD, ["VOLUME_DOWN"] = 0xAE, ["VOLUME_UP"] = 0xAF,
            ["MEDIA_NEXT_TRACK"] = 0xB0, ["MEDIA_PREV_TRACK"] = 0xB1, ["MEDIA_STOP"] = 0xB2, ["MEDIA_PLAY_PAUSE"] = 0xB3,
            ["OEM_1"] = 0xBA, ["OEM_PLUS"] = 0xBB, ["OEM_COMMA"] = 0xBC, ["OEM_MINUS"] = 0xBD, ["OEM_PERIOD"] = 0xBE,
            ["OEM_2"] = 0xBF, ["OEM_3"] = 0xC0, ["OEM_4"] = 0xDB, ["OEM_5"] = 0xDC, ["OEM_6"] = 0xDD, ["OEM_7"] = 0xDE,
        };
        for (var digit = 0; digit <= 9; digit++)
        {
            names[((char)('0' + digit)).ToString()] = '0' + digit;
            names[$"NUMPAD{digit}"] = 0x60 + digit;
        }
        for (var letter = 'A'; letter <= 'Z'; letter++) names[letter.ToString()] = letter;
        for (var function = 1; function <= 24; function++) names[$"F{function}"] = 0x6F + function;
        return names;
    }

    /// <summary>
    /// A VK name without the VK_ prefix (LWIN, CONTROL, A, 7, F4...), or a code: decimal of two or more digits or 0x hex.
    /// A single digit or letter is that key.
    /// </summary>
    internal static int Parse(string text)
    {
        var name = text.StartsWith("VK_", StringComparison.OrdinalIgnoreCase) ? text[3..] : text;
        if (Names.TryGetValue(name, out var code)) return code;
        if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(name[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code) && code is > 0 and < 256)
            return code;
        if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out code) && code is > 0 and < 256) return code;
        throw new FormatException($"\"{text}\" is not a key name or code");
    }
}
