/*
 * Flag set for SetWindowPos that changes only a window's Z-order, keeping its position and size
 * and not activating it.
 */
using JetBrains.Annotations;
using Vanara.PInvoke;

namespace Quaviren.Foundation.VanaraEX.PInvokeEX.User32EX;

[PublicAPI]
public static class SetWindowPosFlagsEX
{
    //! SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE
    public static User32.SetWindowPosFlags RestackOnly => User32.SetWindowPosFlags.SWP_NOACTIVATE |
                                                          User32.SetWindowPosFlags.SWP_NOMOVE | User32.SetWindowPosFlags.SWP_NOSIZE;
}
