using Quaviren.WindowsSubstrate.Abstractions.RemoteDesktop;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.RemoteDesktop;

/// <summary>Whether this process runs in a Remote Desktop session, as Windows reports it at each read.</summary>
public sealed class Win32RemoteDesktopSession : IRemoteDesktopSession
{
    public bool IsActive => User32.GetSystemMetrics(User32.SystemMetric.SM_REMOTESESSION) != 0;
}
