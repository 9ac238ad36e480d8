/*
 * Disposable wallpaper mount that exposes a Detached event.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;

public interface IWallpaperMount : IDisposable
{
    event Action Detached;
}
