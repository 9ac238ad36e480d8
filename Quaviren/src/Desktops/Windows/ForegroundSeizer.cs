using Quaviren.Core.Windows.Owned;
using Quaviren.Foundation.COM;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using WindowsOwnedWindowConversion = Quaviren.Core.Windows.Owned.OwnedWindowConversion;

namespace Quaviren.Desktops.Windows;

/// <summary>
/// The escape hatch for a foreground acquisition that fails: an off-screen foothold window,
/// created on the apartment thread, that is brought to the foreground on demand.
/// </summary>
internal sealed partial class ForegroundSeizer : IDisposable
{
    private readonly IApartmentThread _apartmentThread;
    private readonly ForegroundFootholdWindow _foothold;
    private bool _shutDown;

    public ForegroundSeizer(IApartmentThread apartmentThread)
    {
        _apartmentThread = apartmentThread;
        // The foothold window is created on the apartment thread, and Seize also runs there, so
        // the window is always touched from the thread that owns it.
        _foothold = _apartmentThread.Run(() => new ForegroundFootholdWindowClass().CreateOffScreen());
    }

    /// <summary>Brings the foothold window to the foreground, on the apartment thread.</summary>
    public void Seize() =>
        _apartmentThread.Run(() =>
        {
            if (!_shutDown)
                WindowForegroundOperations.StartBringToForeground(WindowsOwnedWindowConversion.AsWindow(_foothold));
        });

    public void Dispose() => Shutdown();
}
