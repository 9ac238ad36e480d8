/*
 * Reads a window's band, with the bool reporting whether it was obtained.
 */
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

public interface IWindowSystemBands
{
    bool TryGetWindowBand(HWND window, out uint band);
}
