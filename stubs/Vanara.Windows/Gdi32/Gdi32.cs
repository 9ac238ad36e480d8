// Stand-in for Vanara.PInvoke.Gdi32 (gdi32.dll) as Quaviren's Interop/ScreenCapture calls it: memory device
// contexts and bitmaps over the in-memory screen, BitBlt from the screen, GetDIBits.
using System.Runtime.InteropServices;
using Vanara.Windows.Host;

namespace Vanara.PInvoke;

public static partial class Gdi32
{
    /// <summary>A device context handle, deleted (or released) when disposed.</summary>
    public class SafeHDC : SafeHANDLE
    {
        public SafeHDC(IntPtr preexistingHandle, bool ownsHandle = true) : base(preexistingHandle, ownsHandle) { }

        public static implicit operator HDC(SafeHDC h) => h.handle;

        protected override bool InternalReleaseHandle() => DesktopHost.Current.DeleteGdi(handle);
    }

    /// <summary>A bitmap handle, deleted when disposed.</summary>
    public class SafeHBITMAP : SafeHANDLE
    {
        public SafeHBITMAP(IntPtr preexistingHandle, bool ownsHandle = true) : base(preexistingHandle, ownsHandle) { }

        public static implicit operator HBITMAP(SafeHBITMAP h) => h.handle;

        public static implicit operator HGDIOBJ(SafeHBITMAP h) => h.handle;

        protected override bool InternalReleaseHandle() => DesktopHost.Current.DeleteGdi(handle);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
    }

    [Flags]
    public enum RasterOperationMode : uint
    {
        SRCCOPY = 0x00CC_0020,
        CAPTUREBLT = 0x4000_0000,
    }

    public enum DIBColorMode
    {
        DIB_RGB_COLORS = 0,
    }

    public static SafeHDC CreateCompatibleDC(HDC hDC) => new(DesktopHost.Current.CreateCompatibleDC(hDC));

    public static SafeHBITMAP CreateCompatibleBitmap(HDC hDC, int cx, int cy) => new(DesktopHost.Current.CreateCompatibleBitmap(hDC, cx, cy));

    /// <summary>Selects a bitmap into a memory DC; returns the previously selected one (null on failure).</summary>
    public static HGDIOBJ SelectObject(HDC hDC, HGDIOBJ hObject) => DesktopHost.Current.SelectObject(hDC, hObject);

    /// <summary>SRCCOPY (with or without CAPTUREBLT) from the screen or a memory DC into a memory DC's bitmap.</summary>
    public static bool BitBlt(HDC hdc, int x, int y, int cx, int cy, HDC hdcSrc, int x1, int y1, RasterOperationMode rop) =>
        DesktopHost.Current.BitBlt(hdc, x, y, cx, cy, hdcSrc, x1, y1, (uint)rop);

    /// <summary>Copies 32-bit rows of a bitmap; returns the number of scan lines copied.</summary>
    public static int GetDIBits(HDC hdc, HBITMAP hbm, uint start, uint cLines, byte[]? lpvBits, ref BITMAPINFO lpbmi, DIBColorMode usage) =>
        DesktopHost.Current.GetDIBits(hbm, start, cLines, lpvBits, ref lpbmi.bmiHeader);
}
