using System.Diagnostics;

namespace Quaviren.Tests.Updating;

/// <summary>
/// A throwaway installation layout (root, app\{version}, current) with its own per-user data
/// folder, in which a built component runs as its own process.
/// </summary>
internal sealed class InstalledComponent : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("quaviren-install-").FullName;
    public string UserData => Directory.CreateDirectory(Path.Combine(Root, "user-data")).FullName;
    public string UpdateFolder => Path.Combine(UserData, "Quaviren", "Update");
    public string UpdateLogText => File.ReadAllText(Path.Combine(UserData, "Quaviren", "logs", "update.log"));

    public string VersionFolder(string version) => Directory.CreateDirectory(Path.Combine(Root, "app", version)).FullName;

    /// <summary>A version's programs folder, where the supervisor and the applier sit.</summary>
    public string ProgramsFolder(string version) => Directory.CreateDirectory(Path.Combine(VersionFolder(version), "Supervisor")).FullName;

    public void PointCurrentAt(string version) =>
        Directory.CreateSymbolicLink(Path.Combine(Root, "current"), VersionFolder(version));

    /// <summary>Copies the component's built files into <paramref name="folder"/> and runs it there.</summary>
    public (int ExitCode, string Output) Run(string assembly, string folder, params string[] args)
    {
        foreach (var file in new[] { assembly + ".dll", assembly + ".runtimeconfig.json", "Quaviren.Updating.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file), overwrite: true);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(folder, assembly + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = UserData;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
