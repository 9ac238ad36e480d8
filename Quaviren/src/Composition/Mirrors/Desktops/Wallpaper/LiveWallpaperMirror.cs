namespace Quaviren.Composition.Mirrors.Desktops.Wallpaper;

using Quaviren.Composition.Mirrors.HostWindows;
using Quaviren.Composition.Mirrors.Windows;
using Quaviren.Core.Windows.Registry;
using Vortice.DirectComposition;
using System;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

/// <summary>
/// The live wallpaper as seen on one monitor.
/// 
/// The monitor's region of the shell desktop window is captured through a cloaked mirror host window, and the capture is shown in a container visual of its own.
/// </summary>
internal sealed class LiveWallpaperMirror : IDisposable
{
    public IDCompositionVisual Visual => _container;

    // The holder the capture shows in.
    private readonly IDCompositionVisual _container;

    // Owns the cloaked mirror host window the capture is taken through.
    private readonly MirrorHostWindow _host;

    // The capture of the monitor's region of the shell desktop window.
    private readonly IWindowMirrorVisual _livePicture;

    // Whether the capture is in the holder right now.
    private bool _shown;

    /// <summary>
    /// The host window and the capture are made at once, even if Show is never called.
    /// </summary>
    public LiveWallpaperMirror(CompositionDevice compositionDevice, RegistryWindow shellDesktopWindow, Monitor monitor)
    {
        _container = compositionDevice.CreateVisual();

        _host = new MirrorHostWindowClass().CreateCloaked();
        _livePicture = IWindowMirrorVisualFactory.Current.OfScreenRegion(_host, shellDesktopWindow.Handle, monitor.Bounds);
    }

    /// <summary>
    /// Making the Visual a child of the container visual
    /// </summary>
    public void Show()
    {
        // Repeated calls add the capture only once.
        if (_shown) return;
        _container.AddBottomVisual(_livePicture.Visual);
        _shown = true;
    }

    public void Clear()
    {
        // Clearing twice is harmless; the capture stays alive for the next Show.
        if (!_shown) return;
        _container.RemoveVisual(_livePicture.Visual);
        _shown = false;
    }

    public void Dispose()
    {
        // The capture goes before the host window it is taken through.
        _livePicture.Dispose();
        _host.Dispose();
        _container.Dispose();
    }
}
