using Quaviren.Composition.Mirrors.HostWindows;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.Composition.Mirrors.Windows;

/// <summary>
/// Creates a mirror visual for a source window under the current process's capture strategy.
/// Mirrors are built through <see cref="Current"/>, so every mirror in one process runs one
/// mechanism.
/// </summary>
internal interface IWindowMirrorVisualFactory
{
    /// <summary>
    /// One per process or test context, installed through <see cref="InstallForProcess"/> or
    /// <see cref="InstallForCurrentTestContext"/>.
    /// </summary>
    public static readonly AmbientInstance<IWindowMirrorVisualFactory> Ambient = new("IWindowMirrorVisualFactory");

    /// <summary>
    /// Every mirror in this process or test context goes through the single installed factory, so
    /// capture mechanisms are never mixed.
    /// </summary>
    public static IWindowMirrorVisualFactory Current => Ambient.Current;

    /// <summary>
    /// Disposing the returned handle uninstalls the factory.
    /// </summary>
    public static IDisposable InstallForProcess(IWindowMirrorVisualFactory factory) =>
        Ambient.InstallForProcess(factory);

    public static IDisposable InstallForCurrentTestContext(IWindowMirrorVisualFactory factory) =>
        Ambient.InstallForCurrentTestContext(factory);

    /// <summary>
    /// A mirror of the window's visible frame, shown within the host's bounds.
    /// </summary>
    IWindowMirrorVisual OfVisibleFrame(MirrorHostWindow host, WindowHandle source, ScreenRect bounds, ScreenRect frame);

    /// <summary>
    /// A mirror of the screen region <paramref name="readFrom"/> for the source window.
    /// </summary>
    IWindowMirrorVisual OfScreenRegion(MirrorHostWindow host, WindowHandle source, ScreenRect readFrom);
}
