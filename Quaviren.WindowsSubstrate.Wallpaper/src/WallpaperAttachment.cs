/*
 * Pairs a desktop host window with the wallpaper worker window being watched, held together as one
 * immutable value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

[SuppressMessage("Performance", "CA1815:Override equals and operator equals on value types", Justification = "It never requires multiple instances to be matched against one another.")]
internal readonly record struct WallpaperAttachment(DesktopWindow ParentHost, WallpaperWorkerWindow WatchedWorker);
