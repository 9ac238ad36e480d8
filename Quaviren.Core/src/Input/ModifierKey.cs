using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.Core.Input
{
    /// <summary>
    /// Modifier key codes, pinned to the Win32 VK_* values they name (<see cref="VK"/>):
    /// the side-agnostic Shift, Control and Menu codes plus the two Windows keys.
    /// </summary>
    public enum ModifierKey
    {
        Shift = (int)VK.VK_SHIFT,
        Control = (int)VK.VK_CONTROL,
        Menu = (int)VK.VK_MENU,
        LWin = (int)VK.VK_LWIN,
        RWin = (int)VK.VK_RWIN,
    }
}
