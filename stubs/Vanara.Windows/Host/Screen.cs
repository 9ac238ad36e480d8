// Stand-in for what is on the screen and GDI's access to it: device contexts, bitmaps, BitBlt from the
// screen (the desktop composed from the windows), GetDIBits; and the DWM thumbnail registrations.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

/// <summary>A DWM thumbnail: <see cref="Source"/>'s content shown inside <see cref="Destination"/>.</summary>
public sealed record HostThumbnail(HTHUMBNAIL Handle, HWND Destination, HWND Source, DwmApi.DWM_THUMBNAIL_PROPERTIES Properties);

public sealed partial class DesktopHost
{
    private abstract class GdiObject;

    private sealed class Bitmap(int width, int height) : GdiObject
    {
        internal readonly int Width = width;
        internal readonly int Height = height;
        internal readonly byte[] Pixels = new byte[width * height * 4]; // BGRA, top-down
    }

    /// <summary>A device context: the screen (no window), a window's area, or a memory DC with a bitmap selected.</summary>
    private sealed class DeviceContext(HostWindow? window, bool memory, nint selected) : GdiObject
    {
        internal readonly HostWindow? Window = window;
        internal readonly bool Memory = memory;
        internal nint Selected = selected;
    }

    private readonly Dictionary<nint, GdiObject> _gdi = [];
    private nint _nextGdi = 0x5_0010;
    private nint _stockBitmap;

    private nint AddGdiLocked(GdiObject gdiObject)
    {
        var handle = _nextGdi;
        _nextGdi += 4;
        _gdi[handle] = gdiObject;
        return handle;
    }

    internal nint GetDC(HWND hwnd)
    {
        lock (Sync)
        {
            HostWindow? window = null;
            if (!hwnd.IsNull && (window = FindOrFail(hwnd)) is null) return 0;
            return AddGdiLocked(new DeviceContext(window, memory: false, selected: 0));
        }
    }

    internal nint CreateCompatibleDC(HDC hdc)
    {
        lock (Sync)
        {
            if (!hdc.IsNull && !_gdi.ContainsKey(hdc.DangerousGetHandle())) return 0;
            if (_stockBitmap == 0) _stockBitmap = AddGdiLocked(new Bitmap(1, 1));
            return AddGdiLocked(new DeviceContext(null, memory: true, selected: _stockBitmap));
        }
    }

    internal nint CreateCompatibleBitmap(HDC hdc, int width, int height)
    {
        lock (Sync)
        {
            if (!_gdi.ContainsKey(hdc.DangerousGetHandle()) || width < 0 || height < 0)
            {
                Err.Set(Err.InvalidParameter);
                return 0;
            }
            return AddGdiLocked(new Bitmap(Math.Max(1, width), Math.Max(1, height)));
        }
    }

    internal nint SelectObject(HDC hdc, HGDIOBJ gdiObject)
    {
        lock (Sync)
        {
            if (!_gdi.TryGetValue(hdc.DangerousGetHandle(), out var found) || found is not DeviceContext { Memory: true } context ||
                !_gdi.TryGetValue(gdiObject.DangerousGetHandle(), out var selected) || selected is not Bitmap)
                return 0;
            var previous = context.Selected;
            context.Selected = gdiObject.DangerousGetHandle();
            return previous;
        }
    }

    internal bool DeleteGdi(nint handle)
    {
        lock (Sync) return handle != _stockBitmap && _gdi.Remove(handle);
    }

    internal bool BitBlt(HDC destination, int x, int y, int width, int height, HDC source, int sourceX, int sourceY, uint rop)
    {
        const uint SourceCopy = 0x00CC_0020;
        lock (Sync)
        {
            if (width <= 0 || height <= 0) return true;
            if ((rop & ~0x4000_0000u) != SourceCopy ||
                !_gdi.TryGetValue(destination.DangerousGetHandle(), out var found) || found is not DeviceContext { Memory: true } target ||
                _gdi[target.Selected] is not Bitmap into ||
                !_gdi.TryGetValue(source.DangerousGetHandle(), out var from) || from is not DeviceContext sourceContext)
            {
                Err.Set(Err.InvalidParameter);
                return false;
            }
            byte[] pixels;
            if (sourceContext.Memory)
            {
                var bitmap = (Bitmap)_gdi[sourceContext.Selected];
                pixels = new byte[width * height * 4];
                CopyPixels(bitmap.Pixels, bitmap.Width, bitmap.Height, sourceX, sourceY, pixels, width, height, 0, 0, width, height);
            }
            else
            {
                var origin = sourceContext.Window is { } window ? ScreenRectOf(window) : default;
                pixels = ComposeLocked(new RECT(origin.left + sourceX, origin.top + sourceY, origin.left + sourceX + width, origin.top + sourceY + height));
            }
            CopyPixels(pixels, width, height, 0, 0, into.Pixels, into.Width, into.Height, x, y, width, height);
            return true;
        }
    }

    private static void CopyPixels(byte[] from, int fromWidth, int fromHeight, int fromX, int fromY, byte[] into, int intoWidth, int intoHeight, int intoX, int intoY, int width, int height)
    {
        for (var row = 0; row < height; row++)
        {
            int sourceRow = fromY + row, targetRow = intoY + row;
            if (sourceRow < 0 || sourceRow >= fromHeight || targetRow < 0 || targetRow >= intoHeight) continue;
            for (var column = 0; column < width; column++)
            {
                int sourceColumn = fromX + column, targetColumn = intoX + column;
                if (sourceColumn < 0 || sourceColumn >= fromWidth || targetColumn < 0 || targetColumn >= intoWidth) continue;
                Array.Copy(from, (sourceRow * fromWidth + sourceColumn) * 4, into, (targetRow * intoWidth + targetColumn) * 4, 4);
            }
        }
    }

    /// <summary>GetDIBits for 32-bit DIBs: top-down when the height is negative, bottom-up otherwise.</summary>
    internal int GetDIBits(HBITMAP bitmapHandle, uint start, uint lines, byte[]? bits, ref Gdi32.BITMAPINFOHEADER header)
    {
        lock (Sync)
        {
            if (!_gdi.TryGetValue(bitmapHandle.DangerousGetHandle(), out var found) || found is not Bitmap bitmap)
            {
                Err.Set(Err.InvalidParameter);
                return 0;
            }
            if (bits is null)
            {
                header.biWidth = bitmap.Width;
                header.biHeight = bitmap.Height;
                header.biPlanes = 1;
                header.biBitCount = 32;
                return 1;
            }
            if (header.biBitCount != 32 || header.biWidth != bitmap.Width)
            {
                Err.Set(Err.InvalidParameter);
                return 0;
            }
            var topDown = header.biHeight < 0;
            var stride = bitmap.Width * 4;
            var copied = 0;
            for (var line = start; line < start + lines && line < bitmap.Height; line++)
            {
                var offset = (int)(line - start) * stride;
                if (offset + stride > bits.Length) break;
                var row = topDown ? (int)line : bitmap.Height - 1 - (int)line;
                Array.Copy(bitmap.Pixels, row * stride, bits, offset, stride);
                copied++;
            }
            return copied;
        }
    }

    // ---------------------------------------------------------------- what the screen shows

    private static readonly HashSet<string> ShellSurfaces = new(StringComparer.OrdinalIgnoreCase)
        { "#32769", "Progman", "WorkerW", "SHELLDLL_DefView", "SysListView32" };

    /// <summary>
    /// The screen in a region, BGRA: the background colour on the monitors (black off them), then every visible,
    /// uncloaked window back to front as a flat colour derived from its handle; the shell's desktop windows show
    /// the background, the taskbars their own colour.
    /// </summary>
    private byte[] ComposeLocked(RECT region)
    {
        int width = Math.Max(0, region.Width), height = Math.Max(0, region.Height);
        var pixels = new byte[width * height * 4];
        for (var index = 3; index < pixels.Length; index += 4) pixels[index] = 255;
        foreach (var monitor in _monitors)
            Fill(pixels, region, monitor.Bounds, _background.R, _background.G, _background.B, 255);
        for (var index = Root.Children.Count - 1; index >= 0; index--)
            Draw(pixels, region, Root.Children[index], region);
        return pixels;
    }

    private void Draw(byte[] pixels, RECT region, HostWindow window, RECT clip)
    {
        if (!window.Has(Ws.Visible) || window.IsMinimized || (IsTopLevel(window) && CloakFlagsOf(window) != 0)) return;
        var rect = Intersect(ScreenRectOf(window), clip);
        if (rect.Width <= 0 || rect.Height <= 0) return;
        if (!ShellSurfaces.Contains(window.ClassName))
        {
            var (red, green, blue) = ColourOf(window);
            Fill(pixels, region, rect, red, green, blue, window.LayeredAlphaSet ? window.LayeredAlpha : (byte)255);
        }
        for (var index = window.Children.Count - 1; index >= 0; index--)
            Draw(pixels, region, window.Children[index], rect);
    }

    private static (byte Red, byte Green, byte Blue) ColourOf(HostWindow window)
    {
        if (window.ClassName is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return (0x20, 0x20, 0x20);
        var hash = unchecked((uint)window.Handle * 2654435761u);
        return ((byte)(0x40 + (hash >> 24) % 0xA0), (byte)(0x40 + (hash >> 16 & 0xFF) % 0xA0), (byte)(0x40 + (hash >> 8 & 0xFF) % 0xA0));
    }

    private static RECT Intersect(RECT a, RECT b) =>
        new(Math.Max(a.left, b.left), Math.Max(a.top, b.top), Math.Min(a.right, b.right), Math.Min(a.bottom, b.bottom));

    private static void Fill(byte[] pixels, RECT region, RECT area, byte red, byte green, byte blue, byte alpha)
    {
        var clipped = Intersect(area, region);
        var width = region.Width;
        for (var y = clipped.top; y < clipped.bottom; y++)
        {
            for (var x = clipped.left; x < clipped.right; x++)
            {
                var offset = ((y - region.top) * width + (x - region.left)) * 4;
                pixels[offset] = Blend(pixels[offset], blue, alpha);
                pixels[offset + 1] = Blend(pixels[offset + 1], green, alpha);
                pixels[offset + 2] = Blend(pixels[offset + 2], red, alpha);
                pixels[offset + 3] = 255;
            }
        }
    }

    private static byte Blend(byte under, byte over, byte alpha) => (byte)((over * alpha + under * (255 - alpha)) / 255);

    // ---------------------------------------------------------------- DWM thumbnails

    private readonly Dictionary<nint, HostThumbnail> _thumbnails = [];
    private nint _nextThumbnail = 0x7_0010;

    /// <summary>Registers a thumbnail of <paramref name="source"/> inside <paramref name="destination"/> (what DWM's thumbnail calls make).</summary>
    public HTHUMBNAIL RegisterThumbnail(HWND destination, HWND source, DwmApi.DWM_THUMBNAIL_PROPERTIES properties)
    {
        lock (Sync)
        {
            if (Find(destination) is null || Find(source) is null) throw new ArgumentException("Both windows must exist.");
            var handle = new HTHUMBNAIL(_nextThumbnail);
            _nextThumbnail += 4;
            _thumbnails[handle.DangerousGetHandle()] = new HostThumbnail(handle, destination, source, properties);
            return handle;
        }
    }

    /// <summary>The registered thumbnails.</summary>
    public IReadOnlyList<HostThumbnail> Thumbnails
    {
        get
        {
            lock (Sync) return [.. _thumbnails.Values];
        }
    }

    internal bool UnregisterThumbnail(HTHUMBNAIL thumbnail)
    {
        lock (Sync) return _thumbnails.Remove(thumbnail.DangerousGetHandle());
    }
}
