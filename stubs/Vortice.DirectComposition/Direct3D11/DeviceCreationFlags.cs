// Stand-in for Vortice.Direct3D11.DeviceCreationFlags (D3D11_CREATE_DEVICE_FLAG): the flag the tree passes.
namespace Vortice.Direct3D11;

[Flags]
public enum DeviceCreationFlags
{
    None = 0,

    /// <summary>Supports BGRA formats, which DirectComposition surfaces and Direct2D need.</summary>
    BgraSupport = 0x20,
}
