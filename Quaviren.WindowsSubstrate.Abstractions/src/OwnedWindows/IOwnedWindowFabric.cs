using System;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;

/// <summary>
/// The OWNED-WINDOW FABRIC — creates and destroys windows owned by the shell, optionally with a handler for the window's mouse messages.
/// </summary>
public interface IOwnedWindowFabric
{
    /// <summary>The process-wide ambient <see cref="IOwnedWindowFabric"/> — set via <see cref="InstallForProcess"/>, read via <see cref="Current"/>.</summary>
    public static readonly AmbientInstance<IOwnedWindowFabric> Ambient = new("IOwnedWindowFabric");

    /// <summary>Creates a window of the given class and styles with the requested parent and rectangle.</summary>
    HWND CreateWindow(string className, WindowStyles styles, HWND parent, int x, int y, int width, int height);

    /// <summary>Creates a window like <see cref="CreateWindow"/> whose mouse messages are delivered to <paramref name="onMouseMessage"/>.</summary>
    HWND CreateMessageReceivingWindow(string className, WindowStyles styles, HWND parent, int x, int y, int width, int height, Func<WindowMouseMessage, bool> onMouseMessage);

    /// <summary>Destroys a window previously created here.</summary>
    void DestroyWindow(HWND window);

    /// <summary>The registered contract instance.</summary>
    public static IOwnedWindowFabric Current => Ambient.Current;

    /// <summary>For a full shell app (and its <c>Main</c> — the process-wide seam).</summary>
    public static IDisposable InstallForProcess(IOwnedWindowFabric fabric) => Ambient.InstallForProcess(fabric);

    /// <summary>For a unit test — installs the fabric for the current test context.</summary>
    public static IDisposable InstallForCurrentTestContext(IOwnedWindowFabric fabric) => Ambient.InstallForCurrentTestContext(fabric);
}
