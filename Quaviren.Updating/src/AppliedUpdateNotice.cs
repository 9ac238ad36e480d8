namespace Quaviren.Updating;

/// <summary>
/// Carries "this version was just installed" from the applier to the first launch after it: the
/// applier records the version, and the app takes it once to tell the user.
/// </summary>
public sealed class AppliedUpdateNotice
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Quaviren", "Update", "applied-version");

    public void Record(QuavirenVersion version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, version.Text);
    }

    /// <summary>The recorded version, removed as it is read; null when none is recorded.</summary>
    public QuavirenVersion? TakeRecordedVersion()
    {
        if (!File.Exists(_path)) return null;
        var text = File.ReadAllText(_path).Trim();
        File.Delete(_path);
        return QuavirenVersion.IfValid(text);
    }
}
