using System;
using Quaviren.Foundation.Infrastructure;

namespace Quaviren.WindowsSubstrate.Abstractions.RemoteDesktop;

/// <summary>
/// A BINARY "are we in a remote-desktop (RDP) session right now" fact, exposed as an ambient seam.
/// </summary>
public interface IRemoteDesktopSession
{
    /// <summary>The ambient instance holder.</summary>
    public static readonly AmbientInstance<IRemoteDesktopSession> Ambient = new("IRemoteDesktopSession");

    /// <summary>True iff this is a Remote Desktop session (as opposed to a local interactive one).</summary>
    bool IsActive { get; }

    /// <summary>The registered contract instance.</summary>
    public static IRemoteDesktopSession Current => Ambient.Current;

    /// <summary>For a full shell app (and its <c>Main</c> — the process-wide seam).</summary>
    public static IDisposable InstallForProcess(IRemoteDesktopSession remoteDesktopSession) => Ambient.InstallForProcess(remoteDesktopSession);

    /// <summary>For a unit test — installs the session for the current test context.</summary>
    public static IDisposable InstallForCurrentTestContext(IRemoteDesktopSession remoteDesktopSession) => Ambient.InstallForCurrentTestContext(remoteDesktopSession);
}
