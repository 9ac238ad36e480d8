using Quaviren.WindowsSubstrate.Abstractions.Settings;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Settings;

/// <summary>The user's "Show shadows under windows" preference, read from Windows at each access.</summary>
public sealed class Win32ShowShadowsUnderWindowsSetting : IShowShadowsUnderWindowsSetting
{
    /// <summary>False when Windows cannot tell.</summary>
    public bool IsEnabled => User32.SystemParametersInfo(User32.SPI.SPI_GETDROPSHADOW, out bool enabled) && enabled;
}
