namespace Quaviren.Desktops.Windows;

internal sealed partial class ForegroundSeizer
{
    /// <summary>
    /// Destroys the foothold window on the apartment thread that owns it. A seize after this does
    /// nothing; a second call does nothing either.
    /// </summary>
    public void Shutdown()
    {
        if (_shutDown) return;
        _shutDown = true;
        _apartmentThread.Run(_foothold.Dispose);
    }
}
