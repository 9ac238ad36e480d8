// Stand-in for Vortice.Direct3D11.ID3D11Device (d3d11.dll's ID3D11Device): the member the tree calls — its immediate
// context — plus QueryInterface to its IDXGIDevice.
using Vortice.DXGI;
using Vortice.InMemory;

namespace Vortice.Direct3D11;

/// <summary>A Direct3D 11 device.</summary>
public class ID3D11Device : InMemoryComObject
{
    public ID3D11Device(nint nativePtr) : base(nativePtr) => Require<D3D11DeviceObject>();

    /// <summary>The device's immediate context (a new reference, to be disposed).</summary>
    public ID3D11DeviceContext ImmediateContext => NativeObjects.With<D3D11DeviceObject, ID3D11DeviceContext>(this, device =>
    {
        device.Context.AddRef();
        return new ID3D11DeviceContext(device.Context.Pointer);
    });
}

/// <summary>A Direct3D 11 device's creation flags and its immediate context.</summary>
internal sealed class D3D11DeviceObject : InMemoryObject
{
    private static readonly Type[] Implemented = [typeof(ID3D11Device), typeof(IDXGIDevice)];
    protected override IReadOnlyCollection<Type> Interfaces => Implemented;

    public D3D11DeviceObject(DeviceCreationFlags flags)
    {
        Flags = flags;
        Context = new DeviceContextObject(this);
    }

    public DeviceCreationFlags Flags { get; }

    /// <summary>The immediate context, which lives as long as the device.</summary>
    public DeviceContextObject Context { get; }
}
