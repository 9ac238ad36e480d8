// Stand-in for Vortice.Direct3D11.D3D11 (d3d11.dll's D3D11CreateDevice): the function the tree calls. There is no
// graphics adapter here: the device is an in-memory one that keeps textures as bytes.
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.InMemory;

namespace Vortice.Direct3D11;

public static class D3D11
{
    /// <summary>The highest feature level the in-memory device offers.</summary>
    private const FeatureLevel Highest = FeatureLevel.Level_11_1;

    /// <summary>
    /// Creates a device on the default adapter (<paramref name="adapterPtr"/> zero) when it offers one of
    /// <paramref name="featureLevels"/> (11.0 when none are given). E_INVALIDARG for an adapter pointer or
    /// <see cref="DriverType.Unknown"/>; DXGI_ERROR_UNSUPPORTED when no requested level is offered.
    /// </summary>
    public static Result D3D11CreateDevice(nint adapterPtr, DriverType driverType, DeviceCreationFlags flags, FeatureLevel[]? featureLevels, out ID3D11Device device)
    {
        lock (NativeObjects.Gate)
        {
            device = null!;
            if (adapterPtr != 0 || driverType == DriverType.Unknown) return Result.InvalidArg;
            FeatureLevel[] requested = featureLevels is { Length: > 0 } ? featureLevels : [FeatureLevel.Level_11_0];
            if (!requested.Any(it => it <= Highest)) return new Result(unchecked((int)0x887A0004));
            device = new ID3D11Device(new D3D11DeviceObject(flags).Pointer);
            return Result.Ok;
        }
    }
}
