// Stand-in for Vortice.Direct3D11.ID3D11Resource and ID3D11Texture2D (d3d11.dll's resource interfaces): the texture a
// DirectComposition surface hands out to draw on, kept as B8G8R8A8 bytes.
using Vortice.InMemory;

namespace Vortice.Direct3D11;

/// <summary>A Direct3D 11 resource (in Vortice it derives from ID3D11DeviceChild).</summary>
public class ID3D11Resource : InMemoryComObject
{
    public ID3D11Resource(nint nativePtr) : base(nativePtr) => Require<Texture2DObject>();
}

/// <summary>A Direct3D 11 2D texture.</summary>
public class ID3D11Texture2D : ID3D11Resource
{
    public ID3D11Texture2D(nint nativePtr) : base(nativePtr) { }
}

/// <summary>A texture's size and bytes (four a pixel, rows without padding); no bytes once detached.</summary>
internal sealed class Texture2DObject(D3D11DeviceObject device, int width, int height, byte[] buffer) : InMemoryObject
{
    private static readonly Type[] Implemented = [typeof(ID3D11Resource), typeof(ID3D11Texture2D)];
    protected override IReadOnlyCollection<Type> Interfaces => Implemented;

    public D3D11DeviceObject Device { get; } = device;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[]? Buffer { get; private set; } = buffer;

    /// <summary>Hands the bytes over to their new owner; the texture holds none afterwards.</summary>
    public byte[] Detach()
    {
        var bytes = Buffer ?? throw new InvalidOperationException("The texture's bytes were already handed over.");
        Buffer = null;
        return bytes;
    }
}
