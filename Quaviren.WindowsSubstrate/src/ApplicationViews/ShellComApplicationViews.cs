using System.Runtime.InteropServices;
using Quaviren.Foundation.Infrastructure;
using Quaviren.UndocumentedDependencies.ImmersiveShell;
using Quaviren.WindowsSubstrate.Abstractions.ApplicationViews;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.ApplicationViews;

/// <summary>
/// Which virtual desktop each window is on, from the shell's COM objects: every application view in z-order
/// through the immersive shell's (undocumented) view collection, one window through the documented
/// IVirtualDesktopManager.
/// </summary>
[AntiCorruptionLayer]
public sealed class ShellComApplicationViews : IApplicationViews
{
    /// <summary>The HRESULT the desktop manager returns for a window it knows no desktop for.</summary>
    private const int TypeElementNotFound = unchecked((int)0x8002802B);

    private readonly Lazy<Shell32.IVirtualDesktopManager> _desktopManager =
        new(() => (Shell32.IVirtualDesktopManager)new Shell32.VirtualDesktopManager());

    /// <summary>
    /// The view collection may only be read from the multithreaded apartment; a caller on an STA thread (a UI
    /// thread) has the sweep done on a thread-pool thread, which is in that apartment, and waits for it.
    /// </summary>
    public IReadOnlyList<(HWND Window, Guid DesktopId)> ReadAllByZOrder() =>
        Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA
            ? ImmersiveShellApplicationViews.ReadAllByZOrder()
            : Task.Run(ImmersiveShellApplicationViews.ReadAllByZOrder).GetAwaiter().GetResult();

    /// <summary>Null for a window the desktop manager knows no desktop for, and for one it places on none (shown on every desktop).</summary>
    public Guid? GetWindowDesktopId(HWND window)
    {
        try
        {
            var desktop = _desktopManager.Value.GetWindowDesktopId(window);
            return desktop == Guid.Empty ? null : desktop;
        }
        catch (COMException exception) when (exception.HResult == TypeElementNotFound)
        {
            return null;
        }
    }
}
