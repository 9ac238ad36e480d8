namespace Quaviren.Updating;

/// <summary>
/// The installed layout: the launcher at the root, every version in its own
/// <c>app\{version}</c> folder with the programs in its <c>Supervisor</c> folder, and the
/// <c>current</c> junction pointing at the live version. The app and its applier sit side by side.
/// </summary>
public sealed class QuavirenInstallation
{
    private const string VersionsFolderName = "app";
    private const string CurrentLinkName = "current";
    private const string ProgramsFolderName = "Supervisor";

    private readonly string _root;

    private QuavirenInstallation(string root) => _root = root;

    /// <summary>
    /// The installation the running component belongs to, whether it runs from the root (the
    /// launcher) or from a version's programs folder, through <c>current</c> or under <c>app</c>.
    /// </summary>
    public static QuavirenInstallation OfRunningComponent()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (directory.Name.Equals(ProgramsFolderName, StringComparison.OrdinalIgnoreCase) && directory.Parent is { } version)
        {
            if (version.Name.Equals(CurrentLinkName, StringComparison.OrdinalIgnoreCase) && version.Parent is { } aboveCurrent)
                return new QuavirenInstallation(aboveCurrent.FullName);
            if (version.Parent is { } versions && versions.Name.Equals(VersionsFolderName, StringComparison.OrdinalIgnoreCase) && versions.Parent is { } aboveVersions)
                return new QuavirenInstallation(aboveVersions.FullName);
        }
        return new QuavirenInstallation(directory.FullName);
    }

    public string CurrentLink => Path.Combine(_root, CurrentLinkName);

    public string VersionsDirectory => Path.Combine(_root, VersionsFolderName);

    public string VersionDirectory(QuavirenVersion version) => Path.Combine(VersionsDirectory, version.Text);

    /// <summary>The product's entry point, the supervisor, as <c>current</c> resolves it.</summary>
    public string App => Path.Combine(CurrentLink, ProgramsFolderName, "Quaviren.Supervisor" + ExecutableExtension);

    public string Applier => Path.Combine(CurrentLink, ProgramsFolderName, "Quaviren.UpdateApplier" + ExecutableExtension);

    private static string ExecutableExtension => OperatingSystem.IsWindows() ? ".exe" : "";
}
