namespace Quaviren.Foundation;

/// <summary>
/// Where Quaviren's programs sit relative to one another in a build or an installed version: the supervisor and
/// the worker it launches are separate executables in the same folder.
/// </summary>
public static class DeploymentLayout
{
    private const string WorkerExecutableName = "Quaviren.Worker";

    /// <summary>
    /// The worker executable beside <paramref name="supervisorExecutablePath"/> (the running supervisor's
    /// <see cref="Environment.ProcessPath"/>); the file name ends in <c>.exe</c> on Windows only.
    /// </summary>
    public static string WorkerBeside(string? supervisorExecutablePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(supervisorExecutablePath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(supervisorExecutablePath))!;
        return Path.Combine(folder, WorkerExecutableName + (OperatingSystem.IsWindows() ? ".exe" : ""));
    }
}
