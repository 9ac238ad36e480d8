namespace Quaviren.Tests.Supervisor;

/// <summary>
/// The desktop's default browser as a link opened from the supervisor reaches it: an <c>xdg-open</c> first on
/// the PATH (the program .NET hands a shell-executed address to here) that only writes down each address it was
/// given, for as long as this is not disposed.
/// </summary>
internal sealed class DefaultBrowser : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("quaviren-browser-").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public DefaultBrowser()
    {
        var opener = Path.Combine(_folder, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{Path.Combine(_folder, "opened")}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _folder + Path.PathSeparator + _path);
    }

    /// <summary>The addresses opened so far, in the order the openers wrote them down.</summary>
    public IReadOnlyList<string> Opened =>
        File.Exists(Path.Combine(_folder, "opened")) ? File.ReadAllLines(Path.Combine(_folder, "opened")) : [];

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(_folder, recursive: true);
    }
}
