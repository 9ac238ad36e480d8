/*
 * Asks a window to close by posting it a close message.
 */
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

public interface IWindowSystemClosing
{
    void PostCloseMessage(HWND window);
}
