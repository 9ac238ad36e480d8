using static Vanara.PInvoke.User32;

namespace Quaviren.WindowManagement;

/// <summary>
/// The Windows virtual-key codes of the modifier keys the gesture chords are made of, as the
/// low-level hook reports them: the side-agnostic code and each side's own.
/// </summary>
internal static class VirtualKeyCodes
{
    public const int VK_CONTROL = (int)VK.VK_CONTROL;
    public const int VK_LCONTROL = (int)VK.VK_LCONTROL;
    public const int VK_RCONTROL = (int)VK.VK_RCONTROL;
    public const int VK_MENU = (int)VK.VK_MENU;
    public const int VK_LMENU = (int)VK.VK_LMENU;
    public const int VK_RMENU = (int)VK.VK_RMENU;
    public const int VK_LWIN = (int)VK.VK_LWIN;
    public const int VK_RWIN = (int)VK.VK_RWIN;
}
