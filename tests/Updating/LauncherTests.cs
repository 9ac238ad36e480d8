namespace Quaviren.Tests.Updating;

public class LauncherTests
{
    [Fact]
    public void Logs_the_launch_then_starts_the_app_that_current_points_at()
    {
        using var installation = new InstalledComponent();
        installation.PointCurrentAt("1.0.0");
        var app = Path.Combine(installation.ProgramsFolder("1.0.0"), "Quaviren.Supervisor");
        var started = Path.Combine(installation.Root, "started");
        File.WriteAllText(app, $"#!/bin/sh\necho started > '{started}'\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var (exitCode, output) = installation.Run("Quaviren.Launcher", installation.Root);

        Assert.True(exitCode == 0, output);
        Assert.Contains($"launcher  launching {Path.Combine(installation.Root, "current", "Supervisor", "Quaviren.Supervisor")}", installation.UpdateLogText);
        SpinWait.SpinUntil(() => File.Exists(started), TimeSpan.FromSeconds(10));
        Assert.True(File.Exists(started));
    }
}
