// Stand-in for Vortice.DXGI.AlphaMode (DXGI_ALPHA_MODE; the served Vortice.DXGI package that holds it binds dxgi.dll).
namespace Vortice.DXGI;

/// <summary>How a surface's alpha channel is read.</summary>
public enum AlphaMode
{
    Unspecified = 0,
    Premultiplied = 1,
    Straight = 2,
    Ignore = 3,
}
