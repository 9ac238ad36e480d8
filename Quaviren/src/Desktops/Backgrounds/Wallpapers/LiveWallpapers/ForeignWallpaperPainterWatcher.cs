using System;
using Avalonia.Threading;

namespace Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;

/// <summary>
/// Raises Changed when a foreign wallpaper painter appears or disappears.
/// Heartbeat is 1 Hz, lives as long as the object — dispose the object to stop.
/// </summary>
public sealed class ForeignWallpaperPainterWatcher : IDisposable
{
    private readonly DispatcherTimer _heartbeat;
    private bool _foreignPainterPresent;

    public event Action? Changed;

    public ForeignWallpaperPainterWatcher()
    {
        // Seeded before the timer starts, so the first tick raises Changed only on a real change,
        // not at startup.
        _foreignPainterPresent = WallpaperLayer.Current().HasForeignPainter;

        _heartbeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _heartbeat.Tick += (_, _) => NotifyIfForeignPainterPresenceChanged();
        _heartbeat.Start();
    }

    private void NotifyIfForeignPainterPresenceChanged()
    {
        bool present = WallpaperLayer.Current().HasForeignPainter;
        // Changed fires only on a transition, never on every tick.
        if (present == _foreignPainterPresent)
        {
            return;
        }

        _foreignPainterPresent = present;
        Changed?.Invoke();
    }

    public void Dispose() => _heartbeat.Stop();
}
