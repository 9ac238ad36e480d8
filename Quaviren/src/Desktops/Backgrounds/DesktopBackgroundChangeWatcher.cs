using Avalonia.Threading;
using Quaviren.Interop;

namespace Quaviren.Desktops.Backgrounds;

/// <summary>
///     Monitors desktop background settings and raises a notification when the effective
///     background source changes.
/// </summary>
public sealed class DesktopBackgroundChangeWatcher : IDisposable
{
    private readonly RegistryValueChangeWatcher _desktopPictureChangeWatcher;
    private readonly RegistryValueChangeWatcher _desktopColourChangeWatcher;

    /// <summary>
    ///     Initializes a new instance of the <see cref="DesktopBackgroundChangeWatcher" /> class.
    /// </summary>
    public DesktopBackgroundChangeWatcher()
    {
        // Changes under either key raise the same Changed event, which only signals that the
        // background may have changed.
        _desktopPictureChangeWatcher = new RegistryValueChangeWatcher("Control Panel\\Desktop",
            RaiseChangedOnUiThread);
        _desktopColourChangeWatcher = new RegistryValueChangeWatcher("Control Panel\\Colors",
            RaiseChangedOnUiThread);
    }

    /// <summary>
    ///     Occurs when the effective desktop background may have changed.
    /// </summary>
    public event Action? Changed;

    private void RaiseChangedOnUiThread()
    {
        // Posting runs Changed handlers later on the Avalonia UI thread, whatever thread the
        // registry callback arrives on.
        Dispatcher.UIThread.Post(() => Changed?.Invoke());
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _desktopPictureChangeWatcher.Dispose();
        _desktopColourChangeWatcher.Dispose();
    }
}
