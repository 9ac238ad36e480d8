/*
 * Per-window DWM attributes: reads cloak state and extended frame bounds, sets cloaking, forces
 * transitions off and excludes the window from live preview.
 */
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

public interface IWindowSystemDwmAttributes
{
    bool IsCloaked(HWND window);

    RECT GetExtendedFrameBounds(HWND window);

    void SetCloak(HWND window, bool cloak);

    void SetTransitionsForceDisabled(HWND window, bool forceDisabled);

    void ExcludeFromLivePreview(HWND window);
}
