// Stand-in for Vortice.DirectComposition.IDCompositionSurface (dcomp.dll's IDCompositionSurface): the members the tree
// calls — BeginDraw hands out a Direct3D 11 texture to draw the update rectangle on, EndDraw makes what was drawn the
// surface's pixels (premultiplied BGRA, kept in memory).
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.InMemory;
using Vortice.Mathematics;

namespace Vortice.DirectComposition;

/// <summary>A DirectComposition surface (read back with <see cref="ReadBack.Drawn"/>).</summary>
public class IDCompositionSurface : InMemoryComObject
{
    public IDCompositionSurface(nint nativePtr) : base(nativePtr) => Require<SurfaceObject>();

    /// <summary>
    /// Starts drawing on <paramref name="updateRect"/> (the whole surface when null; the first draw must cover it all)
    /// and returns the texture to draw on, where the update rectangle's top-left lies at <paramref name="updateOffset"/>.
    /// Only <see cref="ID3D11Texture2D"/> is offered. A device draws one surface at a time.
    /// </summary>
    /// <exception cref="SharpGenException">
    /// E_NOINTERFACE for another <typeparamref name="T"/>; E_INVALIDARG for a rectangle outside the surface or a first
    /// draw that does not cover it; DCOMPOSITION_ERROR_SURFACE_BEING_RENDERED while the device draws another surface.
    /// </exception>
    public T BeginDraw<T>(RawRect? updateRect, out Int2 updateOffset) where T : InMemoryComObject
    {
        lock (NativeObjects.Gate)
        {
            var surface = NativeObjects.Of<SurfaceObject>(this);
            if (typeof(T) != typeof(ID3D11Texture2D)) Result.NoInterface.CheckError();
            if (surface.Device.Drawing is not null) DCompositionErrors.SurfaceBeingRendered.CheckError();
            var rect = updateRect ?? new RawRect(0, 0, surface.Width, surface.Height);
            var inside = rect.Left >= 0 && rect.Top >= 0 && rect.Left < rect.Right && rect.Top < rect.Bottom
                         && rect.Right <= surface.Width && rect.Bottom <= surface.Height;
            var whole = rect.Equals(new RawRect(0, 0, surface.Width, surface.Height));
            if (!inside || (surface.Pixels is null && !whole)) Result.InvalidArg.CheckError();
            var texture = new Texture2DObject(surface.Device.RenderingDevice!, surface.Width, surface.Height,
                (byte[]?)surface.Pixels?.Clone() ?? new byte[surface.Width * surface.Height * 4]);
            texture.AddRef();
            surface.Drawing = texture;
            surface.DrawingRect = rect;
            surface.Device.Drawing = surface;
            updateOffset = new Int2(rect.Left, rect.Top);
            return (T)(InMemoryComObject)new ID3D11Texture2D(texture.Pointer);
        }
    }

    /// <summary>
    /// Ends drawing: the update rectangle of the texture becomes the surface's pixels (shown from the next commit), and
    /// the texture can no longer be drawn on. DCOMPOSITION_ERROR_SURFACE_NOT_BEING_RENDERED without a BeginDraw.
    /// </summary>
    public Result EndDraw() => NativeObjects.With<SurfaceObject, Result>(this, surface =>
    {
        if (surface.Drawing is not { } texture) return DCompositionErrors.SurfaceNotBeingRendered;
        var drawn = texture.Detach();
        var rect = surface.DrawingRect;
        if (surface.Pixels is { } pixels)
        {
            var updated = (byte[])pixels.Clone();
            var rowBytes = (rect.Right - rect.Left) * 4;
            for (var row = rect.Top; row < rect.Bottom; row++)
            {
                var start = (row * surface.Width + rect.Left) * 4;
                Array.Copy(drawn, start, updated, start, rowBytes);
            }
            surface.Pixels = updated;
        }
        else surface.Pixels = drawn;
        surface.StopDrawing();
        return Result.Ok;
    });
}

/// <summary>A surface's size and pixels, and the texture handed out while it is being drawn.</summary>
internal sealed class SurfaceObject(CompositionDeviceObject device, int width, int height) : DeviceChildObject(device)
{
    private static readonly Type[] Implemented = [typeof(IDCompositionSurface)];
    protected override IReadOnlyCollection<Type> Interfaces => Implemented;

    public int Width { get; } = width;
    public int Height { get; } = height;

    /// <summary>The drawn pixels (premultiplied BGRA, rows without padding); replaced, never changed, by each EndDraw.</summary>
    public byte[]? Pixels;

    public Texture2DObject? Drawing;
    public RawRect DrawingRect;

    public void StopDrawing()
    {
        Drawing?.Release();
        Drawing = null;
        if (Device.Drawing == this) Device.Drawing = null;
    }

    public ComposedSurface Compose() => new(Pointer, Width, Height, Pixels ?? ReadOnlyMemory<byte>.Empty);

    protected override void OnDestroyed()
    {
        Drawing?.Detach();
        StopDrawing();
        base.OnDestroyed();
    }
}
