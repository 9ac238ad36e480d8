// Stand-in for the physical keyboard, mouse and displays (and the user's other apps): when standard
// input is redirected, each line is one event, delivered as real devices would deliver it.
using System.Globalization;
using Vanara.PInvoke;
using Vanara.Windows.Host;

namespace Vanara.Windows.Devices;

/// <summary>
/// Reads one device event a line from standard input. Lines:
/// <c>key down|up|tap KEY</c>, <c>mouse move X Y</c>, <c>mouse down|up|click left|right|middle</c>,
/// <c>mouse wheel N</c>, <c>mouse hwheel N</c>, <c>sleep MS</c>, <c>window open X Y W H TITLE</c>,
/// <c>window close TITLE</c>, <c>monitor add X Y W H</c>, <c>monitor remove N</c>. Blank lines and lines
/// starting with # are skipped; anything else is reported on standard error and skipped.
/// </summary>
internal static class StdinDevice
{
    internal static void StartIfRedirected(DesktopHost host)
    {
        if (!Console.IsInputRedirected) return;
        new Thread(() => Read(host, Console.In)) { IsBackground = true, Name = "desktop devices (stdin)" }.Start();
    }

    private static void Read(DesktopHost host, TextReader input)
    {
        var number = 0;
        while (input.ReadLine() is { } line)
        {
            number++;
            try
            {
                Execute(host, line);
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidOperationException)
            {
                DesktopLog.Write($"stdin line {number} skipped: \"{line}\" ({exception.Message})");
            }
        }
    }

    /// <summary>Carries out one device line; throws FormatException for a line it cannot read.</summary>
    internal static void Execute(DesktopHost host, string line)
    {
        var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#')) return;
        switch (words[0].ToLowerInvariant(), words.Length > 1 ? words[1].ToLowerInvariant() : "")
        {
            case ("key", "down") when words.Length == 3:
                host.KeyDown(VirtualKeyNames.Parse(words[2]));
                break;
            case ("key", "up") when words.Length == 3:
                host.KeyUp(VirtualKeyNames.Parse(words[2]));
                break;
            case ("key", "tap") when words.Length == 3:
                var key = VirtualKeyNames.Parse(words[2]);
                host.KeyDown(key);
                host.KeyUp(key);
                break;
            case ("mouse", "move") when words.Length == 4:
                host.MouseMoveTo(Number(words[2]), Number(words[3]));
                break;
            case ("mouse", "down") when words.Length == 3:
                host.MouseButtonChange(Button(words[2]), down: true);
                break;
            case ("mouse", "up") when words.Length == 3:
                host.MouseButtonChange(Button(words[2]), down: false);
                break;
            case ("mouse", "click") when words.Length == 3:
                host.MouseButtonChange(Button(words[2]), down: true);
                host.MouseButtonChange(Button(words[2]), down: false);
                break;
            case ("mouse", "wheel") when words.Length == 3:
                host.MouseWheel(Number(words[2]));
                break;
            case ("mouse", "hwheel") when words.Length == 3:
                host.MouseWheel(Number(words[2]), horizontal: true);
                break;
            case ("sleep", _) when words.Length == 2:
                Thread.Sleep(Math.Max(0, Number(words[1])));
                break;
            case ("window", "open") when words.Length >= 7:
                host.OpenWindow(Rest(line, 6), Bounds(words, 2));
                break;
            case ("window", "close") when words.Length >= 3:
                var title = Rest(line, 2);
                var window = host.FindWindowByTitle(title);
                if (window.IsNull || !host.CloseWindow(window)) throw new ArgumentException($"no other app's window is titled \"{title}\"");
                break;
            case ("monitor", "add") when words.Length == 6:
                host.AddMonitor(Bounds(words, 2));
                break;
            case ("monitor", "remove") when words.Length == 3:
                host.RemoveMonitor(Number(words[2]));
                break;
            default:
                throw new FormatException("not a device line");
        }
    }

    private static int Number(string text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new FormatException($"\"{text}\" is not a whole number");

    private static RECT Bounds(string[] words, int first)
    {
        int x = Number(words[first]), y = Number(words[first + 1]), width = Number(words[first + 2]), height = Number(words[first + 3]);
        if (width <= 0 || height <= 0) throw new FormatException("width and height must be positive");
        return new RECT(x, y, x + width, y + height);
    }

    private static MouseButton Button(string text) => text.ToLowerInvariant() switch
    {
        "left" => MouseButton.Left,
        "right" => MouseButton.Right,
        "middle" => MouseButton.Middle,
        _ => throw new FormatException($"\"{text}\" is not left, right or middle"),
    };

    /// <summary>The text of the line from its <paramref name="skipWords"/>-th word on (a title may contain spaces).</summary>
    private static string Rest(string line, int skipWords)
    {
        var rest = line.TrimStart();
        for (var word = 0; word < skipWords; word++)
        {
            var end = rest.IndexOfAny([' ', '\t']);
            rest = end < 0 ? "" : rest[end..].TrimStart();
        }
        return rest.TrimEnd();
    }
}
