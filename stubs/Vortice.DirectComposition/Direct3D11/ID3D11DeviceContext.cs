// Stand-in for Vortice.Direct3D11.ID3D11DeviceContext (d3d11.dll's ID3D11DeviceContext): the member the tree calls —
// UpdateSubresource, copying pixel rows from memory into a texture.
using Vortice.InMemory;
using Vortice.Mathematics;

namespace Vortice.Direct3D11;

/// <summary>A Direct3D 11 device context.</summary>
public class ID3D11DeviceContext : InMemoryComObject
{
    public ID3D11DeviceContext(nint nativePtr) : base(nativePtr) => Require<DeviceContextObject>();

    /// <summary>
    /// Copies rows of four-byte pixels from <paramref name="sourceData"/> (<paramref name="sourceRowPitch"/> bytes apart)
    /// into <paramref name="destinationBox"/> (the whole texture when null) of subresource 0 of a texture of this
    /// context's device. As in Direct3D, an empty or out-of-bounds box, another subresource, or a texture no longer
    /// open for drawing copies nothing.
    /// </summary>
    /// <exception cref="ArgumentException">The texture belongs to another device.</exception>
    public unsafe void UpdateSubresource(ID3D11Resource destinationResource, uint destinationSubresource, Box? destinationBox,
        nint sourceData, uint sourceRowPitch, uint sourceDepthPitch)
    {
        lock (NativeObjects.Gate)
        {
            var context = NativeObjects.Of<DeviceContextObject>(this);
            var texture = NativeObjects.Of<Texture2DObject>(destinationResource);
            if (texture.Device != context.Device) throw new ArgumentException("The texture belongs to another Direct3D device.", nameof(destinationResource));
            if (destinationSubresource != 0 || texture.Buffer is not { } buffer || sourceData == 0) return;
            var box = destinationBox ?? new Box(0, 0, 0, texture.Width, texture.Height, 1);
            if (box.Left < 0 || box.Top < 0 || box.Left >= box.Right || box.Top >= box.Bottom || box.Right > texture.Width || box.Bottom > texture.Height) return;
            var rowBytes = (box.Right - box.Left) * 4;
            for (var row = box.Top; row < box.Bottom; row++)
            {
                var source = new ReadOnlySpan<byte>((byte*)sourceData + (long)(row - box.Top) * sourceRowPitch, rowBytes);
                source.CopyTo(buffer.AsSpan((row * texture.Width + box.Left) * 4, rowBytes));
            }
        }
    }
}

/// <summary>A device's immediate context.</summary>
internal sealed class DeviceContextObject(D3D11DeviceObject device) : InMemoryObject
{
    private static readonly Type[] Implemented = [typeof(ID3D11DeviceContext)];
    protected override IReadOnlyCollection<Type> Interfaces => Implemented;

    public D3D11DeviceObject Device { get; } = device;
}
