// Stand-in for Vanara.PInvoke.DwmApi (dwmapi.dll): window attributes of the in-memory compositor
// (cloaking, frame bounds, transitions) and thumbnail unregistration.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vanara.Windows.Host;

namespace Vanara.PInvoke;

public static partial class DwmApi
{
    public enum DWMWINDOWATTRIBUTE
    {
        DWMWA_TRANSITIONS_FORCEDISABLED = 3,
        DWMWA_EXTENDED_FRAME_BOUNDS = 9,
        DWMWA_CLOAK = 13,
        DWMWA_CLOAKED = 14,
    }

    [Flags]
    public enum DWM_TNP : uint
    {
        DWM_TNP_RECTDESTINATION = 0x01,
        DWM_TNP_RECTSOURCE = 0x02,
        DWM_TNP_OPACITY = 0x04,
        DWM_TNP_VISIBLE = 0x08,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DWM_THUMBNAIL_PROPERTIES
    {
        public DWM_TNP dwFlags;
        public RECT rcDestination;
        public RECT rcSource;
        public byte opacity;
        [MarshalAs(UnmanagedType.Bool)] public bool fVisible;
    }

    private const int EHandle = unchecked((int)0x8007_0006);

    /// <summary>
    /// DWMWA_CLOAKED (a 4-byte value: 1 app, 2 shell/other virtual desktop, 4 inherited), DWMWA_EXTENDED_FRAME_BOUNDS (RECT:
    /// the window rectangle) and DWMWA_TRANSITIONS_FORCEDISABLED (a 4-byte BOOL).
    /// </summary>
    public static HRESULT DwmGetWindowAttribute<T>(HWND hwnd, DWMWINDOWATTRIBUTE dwAttribute, out T pvAttribute) where T : struct
    {
        pvAttribute = default;
        var host = DesktopHost.Current;
        lock (host.Sync)
        {
            var window = host.Find(hwnd);
            if (window is null) return EHandle;
            switch (dwAttribute)
            {
                case DWMWINDOWATTRIBUTE.DWMWA_CLOAKED when Unsafe.SizeOf<T>() == 4:
                    var cloaked = host.CloakFlagsOf(window);
                    pvAttribute = Unsafe.As<uint, T>(ref cloaked);
                    return HRESULT.S_OK;
                case DWMWINDOWATTRIBUTE.DWMWA_TRANSITIONS_FORCEDISABLED when Unsafe.SizeOf<T>() == 4:
                    var disabled = window.TransitionsForceDisabled ? 1u : 0u;
                    pvAttribute = Unsafe.As<uint, T>(ref disabled);
                    return HRESULT.S_OK;
                case DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS when typeof(T) == typeof(RECT):
                    var bounds = host.ScreenRectOf(window);
                    pvAttribute = Unsafe.As<RECT, T>(ref bounds);
                    return HRESULT.S_OK;
                default:
                    return HRESULT.E_INVALIDARG;
            }
        }
    }

    /// <summary>DWMWA_CLOAK (cloaks or uncloaks one of this process's top-level windows) and DWMWA_TRANSITIONS_FORCEDISABLED; both take a BOOL.</summary>
    public static HRESULT DwmSetWindowAttribute<T>(HWND hwnd, DWMWINDOWATTRIBUTE dwAttribute, in T pvAttribute) where T : struct
    {
        if (Unsafe.SizeOf<T>() is not (1 or 4)) return HRESULT.E_INVALIDARG;
        var value = Unsafe.SizeOf<T>() == 1 ? Unsafe.As<T, byte>(ref Unsafe.AsRef(in pvAttribute)) != 0 : Unsafe.As<T, int>(ref Unsafe.AsRef(in pvAttribute)) != 0;
        var host = DesktopHost.Current;
        lock (host.Sync)
        {
            var window = host.Find(hwnd);
            if (window is null) return EHandle;
            switch (dwAttribute)
            {
                case DWMWINDOWATTRIBUTE.DWMWA_CLOAK:
                    return host.SetAppCloakLocked(window, value);
                case DWMWINDOWATTRIBUTE.DWMWA_TRANSITIONS_FORCEDISABLED:
                    window.TransitionsForceDisabled = value;
                    return HRESULT.S_OK;
                default:
                    return HRESULT.E_INVALIDARG;
            }
        }
    }

    public static HRESULT DwmUnregisterThumbnail(HTHUMBNAIL hThumbnailId) =>
        DesktopHost.Current.UnregisterThumbnail(hThumbnailId) ? HRESULT.S_OK : HRESULT.E_INVALIDARG;
}
