// Stand-in for Vanara.PInvoke.SHCore (shcore.dll, not served) as the tree calls it: the DPI of the
// in-memory desktop's monitors.
using Vanara.Windows.Host;

namespace Vanara.PInvoke;

public static partial class SHCore
{
    public enum MONITOR_DPI_TYPE
    {
        MDT_EFFECTIVE_DPI = 0,
    }

    /// <summary>The monitor's effective DPI (the same on both axes); E_INVALIDARG for a handle that names no monitor.</summary>
    public static HRESULT GetDpiForMonitor(HMONITOR hmonitor, MONITOR_DPI_TYPE dpiType, out uint dpiX, out uint dpiY)
    {
        dpiX = dpiY = 0;
        if (dpiType != MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI || !DesktopHost.Current.EffectiveDpi(hmonitor.DangerousGetHandle(), out var dpi))
            return HRESULT.E_INVALIDARG;
        dpiX = dpiY = dpi;
        return HRESULT.S_OK;
    }
}
