/*
 * Record holding a feed package's version, name, SHA-256 hash and size.
 */
namespace Quaviren.Updating;
public sealed record FeedManifest(QuavirenVersion Version, string Package, string Sha256, long Size);
