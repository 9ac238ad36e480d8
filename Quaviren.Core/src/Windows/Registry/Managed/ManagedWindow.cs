using Quaviren.WindowsShellFacade.Desktops;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Resizable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Core.Windows.Registry.Managed;

/// <summary>
/// A top-level application view with a known desktop affinity that is not one of this process's own
/// windows.
/// </summary>
public sealed class ManagedWindow : RegistryWindow, IMutableManagedWindow
{
    internal ManagedWindow(WindowHandle handle, DesktopAffinity desktopAffinity, Registry.WindowRegistry registry) : base(handle, registry)
    {
        DesktopAffinity = desktopAffinity;
    }

    public DesktopAffinity DesktopAffinity { get; private set; }

    void IMutableManagedWindow.SetAffinity(DesktopAffinity affinity)
    {
        DesktopAffinity = affinity;
    }

    /// <summary>
    /// A window the shell arranged (snapped) remembers where it was before, and restores there; once
    /// Quaviren has placed it somewhere else that memory is stale, so the window's normal bounds are
    /// set to where it now is.
    /// </summary>
    public void ShedStaleArrangedState()
    {
        if (this.IsArranged) this.SetNormalBounds(this.Bounds);
    }

    // the centered floating rect within a work area
    public static ScreenRect CenteredFloatingRectIn(ScreenRect workArea) => workArea.SubRect(CenteredFloatingUnitRegion);

    /// <summary>
    /// The offsets 0.2 plus width 0.6 leave a 0.2 margin on each side, so a 1000-wide work area
    /// gives a 600-wide rect starting 200 in.
    /// </summary>
    public static ScreenRect CenteredFloatingUnitRegion { get; } = new ScreenRect(new ScreenPoint(0.2, 0.2), new ScreenSize(CenteredFloatingFraction, CenteredFloatingFraction));
    private const double CenteredFloatingFraction = 0.6;
}
