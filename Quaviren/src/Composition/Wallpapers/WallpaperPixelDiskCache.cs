using System.Collections.Concurrent;
using System.Security.Cryptography;
using Compze.Internals.Logging;
using Quaviren.WindowsImaging;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Composition.Wallpapers;

/// <summary>
/// The disk write-through for rendered wallpapers. Every rendered wallpaper's pixels are kept in
/// a cache directory named by the inputs that determined them
/// (<see cref="WallpaperPlan.CacheEntryFileName"/>), so a later session re-renders nothing that
/// cache knows about. Best effort throughout: a redirected, read-only or full cache is a miss,
/// never an error — the render remains the truth behind every entry.
/// </summary>
public sealed class WallpaperPixelDiskCache
{
    private static readonly ILogger Log = CompzeLogger.For<WallpaperPixelDiskCache>();

    /// <summary>
    /// Names the entry format in the file name itself: pixels are only keyed by their inputs, so
    /// an entry persisted by an older format in the same cache directory must read as a miss,
    /// never as pixels.
    /// </summary>
    internal const int FormatVersion = 2;

    private readonly string _cacheDirectory;

    /// <summary>
    /// Entry fingerprints already computed this session, keyed by source path plus the
    /// file's identity at hashing time: the file cannot have changed while that identity
    /// still holds, and a replaced file is a new identity — so the cache stays correct
    /// while re-renders skip re-reading the source.
    /// </summary>
    private readonly ConcurrentDictionary<(string Path, long Length, DateTime LastWriteUtc), string>
        _sourcePictureContentHashes = new();

    /// <summary>Caches under the per-user local application data folder.</summary>
    public WallpaperPixelDiskCache()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quaviren", "wallpaper-pixel-cache"))
    {
    }

    public WallpaperPixelDiskCache(string cacheDirectory) => _cacheDirectory = cacheDirectory;

    /// <summary>
    /// Returns the plan's pixels: from the disk cache when an entry exists, otherwise rendered
    /// through the plan — and written through when persistable.
    /// </summary>
    public PremultipliedBgraPixelBuffer Render(WallpaperPlan plan)
    {
        (long Length, DateTime LastWriteUtc) identity;
        string entryFile;
        try
        {
            // The identity is taken before hashing, so the entry is keyed by the state the hash
            // was computed from.
            identity = SourcePictureIdentity(plan.Path);
            var entryFileName = plan.CacheEntryFileName(SourcePictureContentHash(plan.Path, identity), FormatVersion);
            entryFile = Path.Combine(_cacheDirectory, entryFileName);
        }
        catch (Exception unreadableSource) when (WindowsImageCodecs.IsMissingSourceFile(unreadableSource))
        {
            return plan.Render();
        }

        var cached = TryReadEntry(entryFile, plan);
        if (cached is not null)
        {
            return cached;
        }

        var rendered = plan.Render();
        // Written through only while the source still carries the identity the entry was keyed
        // by: a picture replaced mid-render must not be cached under the old key.
        if (CurrentSourcePictureIdentity(plan.Path) == identity)
        {
            WriteEntry(entryFile, rendered);
        }

        return rendered;
    }

    /// <summary>
    /// Best-effort retention: drops disk-cache entries whose last write — every hit and every
    /// write refreshes it — is older than a month, bounding the cache by recency of use. Call once
    /// per session; a failure is logged, never an error.
    /// </summary>
    public void PruneEntriesUntouchedForAMonth()
    {
        try
        {
            if (!Directory.Exists(_cacheDirectory))
            {
                return;
            }

            // Thirty days back from now; for example, an entry last touched 31 days ago is
            // deleted. The comparison runs on UTC values on both sides.
            var threshold = DateTime.UtcNow - TimeSpan.FromDays(30);
            // Leftover .incomplete files are aged out by the same rule, since every file in the
            // directory is enumerated.
            foreach (var entryPath in Directory.EnumerateFiles(_cacheDirectory))
            {
                if (File.GetLastWriteTimeUtc(entryPath) < threshold)
                {
                    File.Delete(entryPath);
                }
            }
        }
        catch (Exception retentionFailure) when (retentionFailure is IOException or UnauthorizedAccessException)
        {
            Log.Warning(
                $"Pruning the wallpaper pixel disk cache failed ({retentionFailure.GetType().Name}: " +
                $"{retentionFailure.Message}); stale entries stay until a later session prunes them.");
        }
    }

    private static PremultipliedBgraPixelBuffer? TryReadEntry(string entryFile, WallpaperPlan plan)
    {
        try
        {
            if (!File.Exists(entryFile))
            {
                return null;
            }

            var bytesOnDisk = File.ReadAllBytes(entryFile);
            // Four bytes per pixel. A 1920×1080 plan expects exactly 8,294,400 bytes, and any
            // other length is a miss.
            if (bytesOnDisk.Length != plan.Size.Width * plan.Size.Height * PremultipliedBgraPixelBuffer.BytesPerPixel)
            {
                // A torn or foreign entry: never trusted, never resurrected as pixels.
                return null;
            }

            // A hit refreshes the entry's recency — PruneEntriesUntouchedForAMonth ages out
            // entries no session touches, so the cache can't grow without bound.
            File.SetLastWriteTimeUtc(entryFile, DateTime.UtcNow);
            return new PremultipliedBgraPixelBuffer(bytesOnDisk, plan.Size.Width, plan.Size.Height);
        }
        catch (Exception entryUnreadable) when (
            entryUnreadable is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteEntry(string entryFile, PremultipliedBgraPixelBuffer pixels)
    {
        try
        {
            Directory.CreateDirectory(_cacheDirectory);
            // Write-then-rename: a process killed mid-write leaves only the incomplete sibling,
            // never a torn entry.
            var temporaryFile = entryFile + ".incomplete";
            File.WriteAllBytes(temporaryFile, pixels.Bytes);
            // The overwrite lets a concurrent writer of the same key replace the entry; both hold
            // identical pixels for identical inputs.
            File.Move(temporaryFile, entryFile, overwrite: true);
        }
        catch (Exception writeRejected) when (writeRejected is IOException or UnauthorizedAccessException)
        {
            Log.Warning(
                $"Could not persist a rendered wallpaper to the pixel disk cache " +
                $"({writeRejected.GetType().Name}: {writeRejected.Message}); it will be rendered again next session.");
        }
    }

    private string SourcePictureContentHash(string path, (long Length, DateTime LastWriteUtc) identity)
    {
        // GetOrAdd may run the factory more than once under concurrency. The hash is
        // deterministic, so the duplicates agree.
        return _sourcePictureContentHashes.GetOrAdd(
            (path, identity.Length, identity.LastWriteUtc),
            key =>
            {
                using var source = File.OpenRead(key.Path);
                // The hash covers the full file contents, so renaming or touching a file without
                // changing its bytes still maps to the same entry.
                return Convert.ToHexString(SHA256.HashData(source));
            });
    }

    private static (long Length, DateTime LastWriteUtc) SourcePictureIdentity(string path)
    {
        var source = new FileInfo(path);
        return (source.Length, source.LastWriteTimeUtc);
    }

    /// <returns>The source's current identity, or null when it cannot be read — a file
    /// deleted between the event and the render is the expected case.</returns>
    private static (long Length, DateTime LastWriteUtc)? CurrentSourcePictureIdentity(string path)
    {
        try
        {
            return SourcePictureIdentity(path);
        }
        catch (Exception sourceUnreadable) when (WindowsImageCodecs.IsMissingSourceFile(sourceUnreadable))
        {
            return null;
        }
    }
}
