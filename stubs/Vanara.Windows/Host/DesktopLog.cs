// Stand-in for the user's eyes: every user-visible change of the in-memory desktop becomes one line on
// standard error, prefixed "[desktop] ".
namespace Vanara.Windows.Host;

internal static class DesktopLog
{
    internal const string Prefix = "[desktop] ";
    private static readonly Lock Gate = new();

    /// <summary>Writes one line; line breaks inside <paramref name="text"/> are written as \n so it stays one line.</summary>
    internal static void Write(string text)
    {
        var line = Prefix + text.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        lock (Gate)
        {
            Console.Error.WriteLine(line);
            Console.Error.Flush();
        }
    }
}
