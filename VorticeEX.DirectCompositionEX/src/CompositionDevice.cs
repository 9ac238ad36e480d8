using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectComposition;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace VorticeEX.DirectCompositionEX;

/// <summary>
/// One DirectComposition device over its own Direct3D 11 device: it makes the visuals, targets, pixel surfaces,
/// animations and matrix transforms a process composes with, and publishes what was changed with <see cref="Commit"/>.
/// Every method throws the DirectComposition or Direct3D error (a <see cref="SharpGenException"/>) when the call fails.
/// </summary>
public sealed class CompositionDevice : IDisposable
{
    /// <summary>The feature levels asked of Direct3D, best first; DirectComposition surfaces need 10.0 or better here.</summary>
    private static readonly FeatureLevel[] FeatureLevels =
        [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0];

    private readonly ID3D11Device _direct3DDevice;
    private readonly ID3D11DeviceContext _direct3DContext;
    private readonly IDCompositionDevice _device;

    /// <summary>Creates the Direct3D 11 device (with BGRA support, which DirectComposition surfaces need) and the DirectComposition device over it.</summary>
    public CompositionDevice()
    {
        D3D11.D3D11CreateDevice(0, DriverType.Hardware, DeviceCreationFlags.BgraSupport, FeatureLevels, out _direct3DDevice).CheckError();
        _direct3DContext = _direct3DDevice.ImmediateContext;
        using var dxgiDevice = _direct3DDevice.QueryInterface<IDXGIDevice>();
        _device = DComp.DCompositionCreateDevice3<IDCompositionDevice>(dxgiDevice);
    }

    /// <summary>The DirectComposition device's native pointer, for native calls that create visuals on it.</summary>
    public nint NativePointer => _device.NativePointer;

    /// <summary>Creates an empty visual; the caller owns it.</summary>
    public IDCompositionVisual CreateVisual() => _device.CreateVisual();

    /// <summary>
    /// Binds window <paramref name="hwnd"/> to a new target, composed above the window's own content when
    /// <paramref name="topmost"/>; the window shows the target's root once it is set and committed. Disposing the
    /// target unbinds the window.
    /// </summary>
    public IDCompositionTarget CreateTarget(nint hwnd, bool topmost)
    {
        _device.CreateTargetForHwnd(hwnd, topmost, out var target).CheckError();
        return target;
    }

    /// <summary>Uploads <paramref name="pixels"/> to a new surface of their size.</summary>
    public IDCompositionSurface CreateSurfaceFromPixels(PremultipliedBgraPixelBuffer pixels) =>
        CreateSurfaceFromPixels(pixels.Bytes, pixels.Width, pixels.Height);

    /// <summary>
    /// Uploads <paramref name="premultipliedBgra"/> (<paramref name="width"/> × <paramref name="height"/> pixels,
    /// four bytes each, rows without padding) to a new surface of that size: the surface is drawn once, whole, by
    /// copying the rows into the texture DirectComposition hands out for it.
    /// </summary>
    /// <exception cref="ArgumentException">The array holds fewer bytes than the size needs.</exception>
    public unsafe IDCompositionSurface CreateSurfaceFromPixels(byte[] premultipliedBgra, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(premultipliedBgra);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        var rowPitch = width * PremultipliedBgraPixelBuffer.BytesPerPixel;
        if (premultipliedBgra.Length < (long)rowPitch * height)
            throw new ArgumentException($"{width}x{height} pixels take {(long)rowPitch * height} bytes; got {premultipliedBgra.Length}.", nameof(premultipliedBgra));

        _device.CreateSurface((uint)width, (uint)height, Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied, out var surface).CheckError();
        try
        {
            // The texture is the surface's drawing target; the whole surface is drawn, starting at the offset it names.
            using (var texture = surface.BeginDraw<ID3D11Texture2D>(null, out var offset))
            {
                fixed (byte* pixels = premultipliedBgra)
                {
                    var destination = new Box(offset.X, offset.Y, 0, offset.X + width, offset.Y + height, 1);
                    _direct3DContext.UpdateSubresource(texture, 0, destination, (nint)pixels, (uint)rowPitch, 0);
                }
            }
            surface.EndDraw().CheckError();
            return surface;
        }
        catch
        {
            surface.Dispose();
            throw;
        }
    }

    /// <summary>Creates an animation with no segments yet; the caller adds them and owns it.</summary>
    public IDCompositionAnimation CreateAnimation() => _device.CreateAnimation();

    /// <summary>
    /// Creates an animation over a leg of <paramref name="duration"/> that holds <paramref name="from"/> until the
    /// fraction <paramref name="start"/> of the leg has passed, runs linearly to <paramref name="to"/> by the fraction
    /// <paramref name="end"/>, and holds <paramref name="to"/> from then on. Fractions are clamped to 0–1, and an end
    /// before the start is taken as the start (a jump). For example 1 to 0 over 0.2–0.6 of 500 ms holds 1 for
    /// 100 ms, falls to 0 by 300 ms, and stays 0.
    /// </summary>
    public IDCompositionAnimation CreateRampOverPortionAnimation(double from, double to, double start, double end, TimeSpan duration)
    {
        var seconds = Math.Max(0, duration.TotalSeconds);
        var rampStart = Math.Clamp(start, 0, 1) * seconds;
        var rampEnd = Math.Max(Math.Clamp(end, 0, 1) * seconds, rampStart);
        var animation = _device.CreateAnimation();
        try
        {
            if (rampStart > 0) animation.AddCubic(0, (float)from, 0, 0, 0).CheckError();
            if (rampEnd > rampStart)
                animation.AddCubic(rampStart, (float)from, (float)((to - from) / (rampEnd - rampStart)), 0, 0).CheckError();
            else
                animation.AddCubic(rampStart, (float)to, 0, 0, 0).CheckError();
            animation.End(rampEnd, (float)to).CheckError();
            return animation;
        }
        catch
        {
            animation.Dispose();
            throw;
        }
    }

    /// <summary>Creates a matrix transform holding the identity; the caller owns it.</summary>
    public IDCompositionMatrixTransform CreateMatrixTransform() => _device.CreateMatrixTransform();

    /// <summary>Publishes every change made through this device since the last commit, as one frame.</summary>
    public void Commit() => _device.Commit().CheckError();

    /// <summary>Blocks until the composition engine has taken in the last <see cref="Commit"/>, so its frame is the one composed.</summary>
    public void WaitUntilCommittedFrameIsOnScreen() => _device.WaitForCommitCompletion().CheckError();

    /// <summary>Releases the DirectComposition device and the Direct3D device beneath it; objects made with it keep their own references.</summary>
    public void Dispose()
    {
        _device.Dispose();
        _direct3DContext.Dispose();
        _direct3DDevice.Dispose();
    }
}
