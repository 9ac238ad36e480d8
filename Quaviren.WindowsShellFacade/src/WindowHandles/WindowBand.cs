/*
 * Named window bands starting at Default; members take implicit values from zero upward in
 * declaration order, so inserting or reordering members renumbers them.
 */
namespace Quaviren.WindowsShellFacade.WindowHandles;

public enum WindowBand
{
    Default,
    OrdinaryWindows,
    UiAccess,
    ImmersiveIhm,
    ImmersiveNotification,
    ImmersiveAppChrome,
    ImmersiveMogo,
    ImmersiveEdgy,
    ImmersiveInactiveMobody,
    ImmersiveInactiveDock,
    ImmersiveActiveMobody,
    ImmersiveActiveDock,
    ImmersiveBackground,
    ImmersiveSearch,
    GenuineWindows,
    ImmersiveRestricted,
    SystemTools,
    Lock,
    AboveLockUx
}
