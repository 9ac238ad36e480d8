using Quaviren.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

namespace Quaviren.Tests.Supervisor;

/// <summary>
/// The supervisor's start and the gates it passes before anything is hosted: the Windows build, the build's
/// age, and one instance at a time.
/// </summary>
public sealed class SupervisorStartTests
{
    [Fact]
    public void On_this_host_the_start_refuses_with_the_unsupported_Windows_notice_and_exits_with_0()
    {
        using var userData = new UserDataFolder();
        Consents.WithAutomaticReportingOff(userData);
        var notices = new StringWriter();
        var standardError = Console.Error;
        Console.SetError(notices);
        int exitCode;
        try
        {
            exitCode = Program.Main([]);
        }
        finally
        {
            Console.SetError(standardError);
        }

        Assert.Equal(0, exitCode);
        Assert.Contains("message box \"Quaviren\" [OK]: Quaviren can't run on this version of Windows.", notices.ToString());
    }

    [Fact]
    public void Windows_10_22H2_and_Windows_11_22H2_onwards_are_supported_and_only_Windows_11_22H2_onwards_names_desktops()
    {
        int[] supported = [19045, 19999, 21999, 22621, 26100];
        int[] unsupported = [19044, 22000, 22620];

        Assert.All(supported, build => Assert.True(new VirtualDesktopCapabilities(build).IsSupported, $"build {build}"));
        Assert.All(unsupported, build => Assert.False(new VirtualDesktopCapabilities(build).IsSupported, $"build {build}"));
        Assert.Equal([false, false, false, true, true], supported.Select(build => new VirtualDesktopCapabilities(build).CanName));
        Assert.False(VirtualDesktopCapabilities.ForThisMachine().IsSupported);
    }

    [Fact]
    public void A_build_runs_for_30_days_after_it_was_made_and_never_from_more_than_a_day_before()
    {
        var madeAt = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var build = new BuildExpiry(madeAt);

        Assert.False(build.IsTooOldToRunAsOf(madeAt.AddDays(30)));
        Assert.True(build.IsTooOldToRunAsOf(madeAt.AddDays(30).AddSeconds(1)));
        Assert.False(build.IsTooOldToRunAsOf(madeAt.AddDays(-1)));
        Assert.True(build.IsTooOldToRunAsOf(madeAt.AddDays(-1).AddSeconds(-1)));

        // The running build carries the time it was linked, so it is fresh now and old in a month.
        var running = BuildExpiry.OfRunningBuild();
        Assert.False(running.IsTooOldToRunAsOf(DateTime.UtcNow));
        Assert.True(running.IsTooOldToRunAsOf(DateTime.UtcNow.AddDays(31)));
    }

    [WindowsFact]
    public void A_newer_instance_takes_over_once_the_running_one_lets_go()
    {
        using var takenOver = new ManualResetEventSlim();
        var running = OwnedOnItsOwnThread(takenOver);

        var newer = new SingleApplicationInstanceManager();
        newer.TakeOver(() => { });

        Assert.True(takenOver.IsSet);
        newer.Dispose();
        running.Join();
    }

    /// <summary>An instance that owns the single-instance mutex on a thread of its own and, asked to exit,
    /// lets go of it there (the mutex is released by the thread that took it).</summary>
    private static Thread OwnedOnItsOwnThread(ManualResetEventSlim takenOver)
    {
        using var owning = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            using var asked = new ManualResetEventSlim();
            var instance = new SingleApplicationInstanceManager();
            instance.TakeOver(asked.Set);
            owning.Set();
            asked.Wait();
            takenOver.Set();
            instance.Dispose();
        });
        thread.Start();
        owning.Wait();
        return thread;
    }
}
