using System;
using Quaviren.Foundation.Infrastructure;

namespace Quaviren.WindowsSubstrate.Abstractions.WindowSystem;

/// <summary>
/// The WINDOW SYSTEM — everything the shell asks of, or does to, windows it doesn't own: the seam over the seven
/// <c>IWindowSystem*</c> facets, read via <see cref="Current"/>.
/// </summary>
public interface IWindowSystem :
    IWindowSystemReads,
    IWindowSystemPlacement,
    IWindowSystemForegroundFocusCapture,
    IWindowSystemChrome,
    IWindowSystemDwmAttributes,
    IWindowSystemClosing,
    IWindowSystemBands
{
    /// <summary>The process-wide ambient <see cref="IWindowSystem"/> — set via <see cref="InstallForProcess"/>, read via <see cref="Current"/>.</summary>
    public static readonly AmbientInstance<IWindowSystem> Ambient = new("IWindowSystem");

    /// <summary>The registered contract instance.</summary>
    public static IWindowSystem Current => Ambient.Current;

    /// <summary>For a full shell app (and its <c>Main</c> — the process-wide seam).</summary>
    public static IDisposable InstallForProcess(IWindowSystem windowSystem) => Ambient.InstallForProcess(windowSystem);

    /// <summary>For a unit test — installs the window system for the current test context.</summary>
    public static IDisposable InstallForCurrentTestContext(IWindowSystem windowSystem) => Ambient.InstallForCurrentTestContext(windowSystem);
}
