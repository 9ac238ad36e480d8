using Quaviren.Foundation;
using Quaviren.Tests.Supervisor;
using Quaviren.Tests.Updating;
using Quaviren.Updating;

namespace Quaviren.Tests.Supervision;

/// <summary>
/// Updates found on a feed served from this machine: staged, offered in the tray and handed to the installation's
/// update applier. No request leaves the machine.
/// </summary>
public sealed class UpdateTests
{
    private static readonly byte[] Package = "the 2.0.0 package"u8.ToArray();

    [Fact]
    public async Task A_newer_version_on_the_feed_is_staged_offered_in_the_tray_once_and_choosing_it_hands_it_to_the_update_applier()
    {
        using var proxy = new LoopbackProxy();
        using var installation = new InstalledComponent();
        installation.PointCurrentAt("1.0.0");
        var programs = installation.ProgramsFolder("1.0.0");
        var applied = Program(programs, "Quaviren.UpdateApplier");
        using var worker = new ScriptedWorker().HeedRequests();
        using var supervisor = new RunningSupervisor(worker.SupervisorExecutable, worker.Channel, desktops: 1, rows: 1);
        using var feed = new LocalUpdateFeed();
        feed.Publish("2.0.0", Package);
        // The feed's client goes to it directly; any other request made meanwhile would reach the proxy.
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        var staging = new StagedUpdateArea();
        var updater = new FeedUpdater(feed.Address, new Version(1, 0, 0), staging, http);

        supervisor.Offer((await updater.CheckAndStageAsync(CancellationToken.None))!);
        Assert.Null(await updater.CheckAndStageAsync(CancellationToken.None));

        supervisor.WaitUntil(() => supervisor.TrayMenu[0] == "Install update 2.0.0…", "the tray offers the update");
        Assert.True(supervisor.Shows("Quaviren 2.0.0 is ready to install."));
        supervisor.WaitUntilLaunched(worker, 1);
        using (new RunningFrom(programs))
        {
            supervisor.Choose("Install update 2.0.0…");
            // The applier is started elevated (Windows asks at its UAC prompt), which this host cannot do: the
            // start fails, as a declined prompt does: the supervisor ends and nothing is installed.
            Assert.Equal(0, supervisor.Ended());
        }

        Assert.Equal([WorkerRequest.QuitForGood], worker.Heard);
        Assert.False(File.Exists(applied));
        Assert.Equal("2.0.0", staging.Pending!.Version.Text);
        Assert.Equal(["/updates/manifest.json", "/updates/quaviren-2.0.0.zip", "/updates/manifest.json"], feed.Requests);
        Assert.Empty(proxy.Requests);
    }

    /// <summary>A program of the installation that, run, leaves a file named after itself beside the installation.</summary>
    private static string Program(string folder, string name)
    {
        var program = Path.Combine(folder, name);
        var ran = Path.Combine(folder, "..", "..", "..", name + ".ran");
        File.WriteAllText(program, $"#!/bin/sh\ntouch '{ran}'\n");
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return Path.GetFullPath(ran);
    }

    /// <summary>This process runs, for the scope's length, from <paramref name="folder"/> (its base directory).</summary>
    private sealed class RunningFrom : IDisposable
    {
        private const string BaseDirectory = "APP_CONTEXT_BASE_DIRECTORY";
        private readonly object? _previous = AppContext.GetData(BaseDirectory);

        public RunningFrom(string folder) => AppContext.SetData(BaseDirectory, folder + Path.DirectorySeparatorChar);

        public void Dispose() => AppContext.SetData(BaseDirectory, _previous);
    }
}
