// Stand-in for Vortice.DirectComposition.DComp (dcomp.dll's device creation functions): the function the tree calls.
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.InMemory;

namespace Vortice.DirectComposition;

public static class DComp
{
    /// <summary>
    /// Creates a DirectComposition device whose surfaces are drawn with <paramref name="renderingDevice"/>'s Direct3D
    /// device (no surfaces without one). Vortice takes any rendering device (IUnknown); the tree passes a DXGI device.
    /// </summary>
    /// <exception cref="SharpGenException">E_NOINTERFACE when <typeparamref name="T"/> is not <see cref="IDCompositionDevice"/>.</exception>
    public static T DCompositionCreateDevice3<T>(IDXGIDevice? renderingDevice) where T : IDCompositionDevice
    {
        lock (NativeObjects.Gate)
        {
            if (typeof(T) != typeof(IDCompositionDevice)) Result.NoInterface.CheckError();
            var rendering = renderingDevice is null ? null : NativeObjects.Of<D3D11DeviceObject>(renderingDevice);
            return (T)new IDCompositionDevice(new CompositionDeviceObject(rendering).Pointer);
        }
    }
}
