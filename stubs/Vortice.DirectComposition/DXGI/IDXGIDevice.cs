// Stand-in for Vortice.DXGI.IDXGIDevice (dxgi.dll's IDXGIDevice, reached from a Direct3D 11 device through
// QueryInterface): the tree only hands it on to DirectComposition as the rendering device.
using Vortice.Direct3D11;
using Vortice.InMemory;

namespace Vortice.DXGI;

/// <summary>The DXGI interface of a Direct3D 11 device.</summary>
public class IDXGIDevice : InMemoryComObject
{
    public IDXGIDevice(nint nativePtr) : base(nativePtr) => Require<D3D11DeviceObject>();
}
