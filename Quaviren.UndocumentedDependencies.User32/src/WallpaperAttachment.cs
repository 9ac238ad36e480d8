namespace Quaviren.UndocumentedDependencies.User32.WallpaperDisplayTakeover;

/// <summary>
/// Describes the discovered desktop wallpaper ownership chain before full mount state exists.
/// </summary>
/// <param name="ParentHost">Discovered or selected container for the worker window.</param>
/// <param name="WatchedWorker">Worker window being observed while waiting for adoption.</param>
internal readonly record struct WallpaperAttachment(DesktopWindow ParentHost, WallpaperWorkerWindow WatchedWorker);
