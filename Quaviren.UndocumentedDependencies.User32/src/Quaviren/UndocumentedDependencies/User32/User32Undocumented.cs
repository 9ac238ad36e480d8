using System.Runtime.InteropServices;
using Vanara.PInvoke;

// User32.dll has no published header for these calls, so they stay out of
// Vanara.PInvoke.User32 (which mirrors the published/declared API surface) and
// are hand-declared here with DllImport, using Vanara.Core's HWND for the window handle.

namespace Quaviren.UndocumentedDependencies.User32;

/// <summary>
/// Hand-declared interop for User32 calls that Vanara does not expose; the signatures below must
/// match the native layout exactly.
/// </summary>
public static class User32Undocumented {
    public enum WINDOWCOMPOSITIONATTRIB {
        WCA_EXCLUDED_FROM_LIVEPREVIEW = 13, // WINDOWCOMPOSITIONATTRIB::WCA_EXCLUDED_FROM_LIVEPREVIEW
    }

    /// <summary>
    /// Sequential layout is required so the field order matches what SetWindowCompositionAttribute
    /// reads natively.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWCOMPOSITIONATTRIBDATA {
        public WINDOWCOMPOSITIONATTRIB Attrib;
        /// <summary>
        /// Points to the attribute's value buffer, whose size in bytes goes in cbData.
        /// </summary>
        public nint pvData;
        public int cbData;
    }

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowCompositionAttribute(HWND hwnd, ref WINDOWCOMPOSITIONATTRIBDATA data);

    /// <summary>
    /// Reads the z-order band (ZBID_*) the window was created in; false when it cannot be read.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetWindowBand(HWND hWnd, out uint pdwBand);
}
