/*
 * Keeps an installed build current by checking the update feed on a background loop, once right
 * away and then a minute after each finished check. Each update the feed updater stages is logged
 * and passed to the caller's callback. A manual check can run alongside the loop, so a one-slot
 * gate lets only one check stage at a time. A static one-shot variant uses its own staging area
 * and client, separate from any running instance.
 */
using System.IO;
using System.Net.Http;
using Compze.Internals.Logging;

namespace Quaviren.Updating;

public sealed class AutoUpdater : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<AutoUpdater>();
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);
    public static readonly Uri FeedUrl = new("https://downloads.example/");

    private readonly HttpClient _http = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly StagedUpdateArea _staging = new();
    private readonly Updating.FeedUpdater _feedUpdater;
    /// <summary>
    /// Only one slot, so the loop and CheckNowAsync never stage at the same time.
    /// </summary>
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    private readonly Action<PendingUpdate> _onUpdateStaged;

    /// <summary>
    /// A build counts as installed only when the applier file sits beside the running component.
    /// </summary>
    public static bool ThisIsAnInstalledBuild =>
        File.Exists(QuavirenInstallation.OfRunningComponent().Applier);

    public static AutoUpdater? StartIfInstalledBuild(Action<PendingUpdate> onUpdateStaged)
    {
        if (!ThisIsAnInstalledBuild)
        {
            Log.Info("Auto-update off: not an installed build (no applier beside the app).",
                nameof(StartIfInstalledBuild));
            return null;
        }
        Log.Info($"Auto-update on: checking {FeedUrl} every minute.", nameof(StartIfInstalledBuild));
        return new AutoUpdater(FeedUrl, onUpdateStaged);
    }

    /// <summary>
    /// Passes the default token, so this check cannot be cancelled. Returns true when the staging
    /// area reports a pending update after the check.
    /// </summary>
    public static async Task<bool> EnsureLatestStagedIfInstalledAsync()
    {
        if (!ThisIsAnInstalledBuild)
        {
            return false;
        }
        var staging = new StagedUpdateArea();
        using var http = new HttpClient();
        var feedUpdater = new FeedUpdater(FeedUrl, CurrentVersion(), staging, http);
        await feedUpdater.CheckAndStageAsync(default);
        return staging.Pending is not null;
    }

    private AutoUpdater(Uri feedUrl, Action<PendingUpdate> onUpdateStaged)
    {
        _onUpdateStaged = onUpdateStaged;
        _feedUpdater = new FeedUpdater(feedUrl, CurrentVersion(), _staging, _http);
        // Any cancellation ends the loop normally, so the continuation logs only real faults.
        _ = Task.Run(() => CheckLoopAsync(_stopping.Token))
            .ContinueWith(
                it => Log.Error(it.Exception!, "Auto-update loop stopped on an unexpected error"),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    public PendingUpdate? StagedUpdate => _staging.Pending;

    private async Task CheckLoopAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                await CheckAndOfferAsync(stopping);
                // The delay comes after the check, so the first check starts at once. Cancelling
                // during either step breaks out of the loop.
                await Task.Delay(CheckInterval, stopping);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task<PendingUpdate?> CheckNowAsync()
    {
        try
        {
            // Shares the loop's stop token, so a check cut short by Dispose returns null instead
            // of throwing.
            return await CheckAndOfferAsync(_stopping.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<PendingUpdate?> CheckAndOfferAsync(CancellationToken stopping)
    {
        await _checkGate.WaitAsync(stopping);
        PendingUpdate? staged;
        try
        {
            staged = await _feedUpdater.CheckAndStageAsync(stopping);
        }
        finally
        {
            // The gate is released before the callback runs, so the callback can start another
            // check without deadlocking.
            _checkGate.Release();
        }
        if (staged is { } pending)
        {
            Log.Info($"Update v{pending.Version} downloaded and staged; it installs on the next launch.",
                nameof(CheckAndOfferAsync));
            _onUpdateStaged(pending);
        }
        return staged;
    }

    private static Version CurrentVersion()
    {
        // An unreadable version falls back to 0.0.0.
        return Version.TryParse(QuavirenVersion.OfExecutable(Environment.ProcessPath!).Text, out var version) ? version : new Version(0, 0, 0);
    }

    public void Dispose()
    {
        // Cancelling first stops the loop and any waiting check before the client and gate are
        // disposed.
        _stopping.Cancel();
        _http.Dispose();
        _stopping.Dispose();
        _checkGate.Dispose();
    }
}
