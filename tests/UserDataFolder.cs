namespace Quaviren.Tests;

/// <summary>Points this process's per-user data folder at a fresh temporary one for a test's length.</summary>
internal sealed class UserDataFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public readonly string Path = Directory.CreateTempSubdirectory("quaviren-user-data-").FullName;

    public UserDataFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(Path, recursive: true);
    }
}
