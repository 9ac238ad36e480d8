using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Compze.Internals.Logging;

namespace Quaviren.Updating;

/// <summary>
/// One look at the update feed: reads its manifest (<see cref="ManifestName"/> at the feed's root, a
/// <see cref="FeedManifest"/> in JSON), and when it names a version newer than the running one and not staged
/// already, downloads the package it names, checks it against the manifest's size and SHA-256, and stages it
/// (<see cref="StagedUpdateArea"/>). Nothing is installed here. An unreachable or malformed feed, or a package
/// that does not match its manifest, stages nothing and is logged; the next look tries again.
/// </summary>
public sealed class FeedUpdater
{
    /// <summary>The manifest's file name, relative to the feed's root.</summary>
    public const string ManifestName = "manifest.json";

    private static readonly ILogger Log = CompzeLogger.For<FeedUpdater>();
    private static readonly JsonSerializerOptions ManifestFormat = new() { PropertyNameCaseInsensitive = true };

    private readonly Uri _feed;
    private readonly QuavirenVersion _runningVersion;
    private readonly StagedUpdateArea _staging;
    private readonly HttpClient _http;

    /// <param name="feed">The feed's root; the manifest and the package are read relative to it.</param>
    /// <param name="runningVersion">The version running now; only a newer one is staged.</param>
    public FeedUpdater(Uri feed, Version runningVersion, StagedUpdateArea staging, HttpClient http)
    {
        // A root without its trailing slash would resolve the manifest beside it instead of inside it.
        _feed = feed.AbsoluteUri.EndsWith('/') ? feed : new Uri(feed.AbsoluteUri + "/");
        _runningVersion = new QuavirenVersion(runningVersion.ToString());
        _staging = staging;
        _http = http;
    }

    /// <summary>
    /// Stages the feed's version if it is newer than the running one and than anything staged already, and
    /// returns it; returns null when this look staged nothing, so a version is offered once, when it is staged.
    /// </summary>
    public async Task<PendingUpdate?> CheckAndStageAsync(CancellationToken cancellation)
    {
        FeedManifest? manifest = await ReadManifestAsync(cancellation);
        if (manifest is null)
        {
            return null;
        }
        if (manifest.Version <= _runningVersion)
        {
            Log.Debug($"The feed offers {manifest.Version}; {_runningVersion} is running, so there is nothing newer.");
            return null;
        }
        if (_staging.Pending is { } pending && pending.Version >= manifest.Version)
        {
            Log.Debug($"The feed offers {manifest.Version}; {pending.Version} is staged already.");
            return null;
        }

        string download = _staging.PackagePath + ".download";
        try
        {
            if (!await DownloadsAsDescribedAsync(new Uri(_feed, manifest.Package), manifest, download, cancellation))
            {
                return null;
            }
            PendingUpdate staged = _staging.StagePackage(manifest.Version, download);
            Log.Info($"Staged {manifest.Version} from {_feed}.");
            return staged;
        }
        finally
        {
            File.Delete(download);
        }
    }

    private async Task<FeedManifest?> ReadManifestAsync(CancellationToken cancellation)
    {
        var manifestUri = new Uri(_feed, ManifestName);
        using HttpResponseMessage? response = await GetAsync(manifestUri, HttpCompletionOption.ResponseContentRead, cancellation);
        if (response is null)
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<FeedManifest>(await response.Content.ReadAsStringAsync(cancellation), ManifestFormat)
                   ?? throw new JsonException("The manifest is empty.");
        }
        catch (Exception malformed) when (malformed is JsonException or ArgumentException or FormatException)
        {
            Log.Warning($"The update feed's manifest {manifestUri} is malformed: {malformed.Message}");
            return null;
        }
    }

    /// <summary>Downloads <paramref name="package"/> to <paramref name="file"/> and tells whether it is the
    /// package the manifest describes: exactly its size, and its SHA-256.</summary>
    private async Task<bool> DownloadsAsDescribedAsync(Uri package, FeedManifest manifest, string file, CancellationToken cancellation)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using (HttpResponseMessage? response = await GetAsync(package, HttpCompletionOption.ResponseHeadersRead, cancellation))
        {
            if (response is null)
            {
                return false;
            }
            try
            {
                await using FileStream target = File.Create(file);
                await response.Content.CopyToAsync(target, cancellation);
            }
            catch (Exception broken) when (broken is HttpRequestException or IOException && !cancellation.IsCancellationRequested)
            {
                Log.Warning($"The package {package} broke off while downloading: {broken.Message}");
                return false;
            }
        }

        long size = new FileInfo(file).Length;
        string sha256;
        await using (FileStream downloaded = File.OpenRead(file))
        {
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(downloaded, cancellation));
        }
        if (size != manifest.Size || !sha256.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warning($"The package {package} is not the one the manifest describes ({size} bytes, SHA-256 {sha256}; expected {manifest.Size} bytes, {manifest.Sha256}); it was not staged.");
            return false;
        }
        return true;
    }

    /// <summary>The feed's successful answer to a GET of <paramref name="address"/>; null, and logged, when the
    /// feed could not be reached, did not answer in time, or answered with a failure.</summary>
    private async Task<HttpResponseMessage?> GetAsync(Uri address, HttpCompletionOption completion, CancellationToken cancellation)
    {
        try
        {
            HttpResponseMessage response = await _http.GetAsync(address, completion, cancellation);
            if (response.IsSuccessStatusCode)
            {
                return response;
            }
            Log.Warning($"The update feed answered {(int)response.StatusCode} for {address}.");
            response.Dispose();
            return null;
        }
        catch (HttpRequestException unreachable)
        {
            Log.Warning($"The update feed could not be reached for {address}: {unreachable.Message}");
            return null;
        }
        catch (TaskCanceledException timedOut) when (!cancellation.IsCancellationRequested)
        {
            Log.Warning($"The update feed did not answer in time for {address}: {timedOut.Message}");
            return null;
        }
    }
}
