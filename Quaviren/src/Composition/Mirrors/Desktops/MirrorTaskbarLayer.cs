namespace Quaviren.Composition.Mirrors.Desktops;

using Quaviren.Desktops.Windows;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;
using System;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

/// <summary>
/// Holder for the copy of one monitor's taskbar.
///
/// Only a different taskbar or none at all touches the copy.
/// </summary>
internal sealed class MirrorTaskbarLayer : IDisposable
{
    /// The monitor the captured taskbar is placed within.
    private readonly Monitor _monitor;
    /// <summary>
    /// The device every visual and surface of this layer is created on.
    /// </summary>
    private readonly CompositionDevice _compositionDevice;
    private readonly IDCompositionVisual _layer;

    /// Whatever picture is on the copy now.
    private TaskbarPicture? _picture;

    public MirrorTaskbarLayer(Monitor monitor, CompositionDevice compositionDevice)
    {
        _monitor = monitor;
        _compositionDevice = compositionDevice;
        _layer = _compositionDevice.CreateVisual();
    }

    public IDCompositionVisual Visual => _layer;

    // No work when the taskbar visual on the screen is already the one it wants: the same taskbar, or none, as before.
    // Else it clears the picture from the screen, and a hidden taskbar gets no replacement.
    // After that builds the picture of this monitor and places it at where the taskbar sits on the screen.
    public void ShowTaskbar(TaskbarCapture? taskbar)
    {
        // Captures are compared by reference, so a new capture object with the same pixels is
        // still redrawn; null against no picture returns early.
        if (ReferenceEquals(_picture?.Capture, taskbar)) return;
        // The old picture is removed and disposed before any new one is built, so at most one is
        // in the layer.
        Clear();
        if (taskbar == null) return;

        _picture = TaskbarPicture.Of(taskbar, _compositionDevice);
        _picture.PlaceWithinMonitor(_monitor);
        // The only child of the layer.
        _layer.AddBottomVisual(_picture.Visual);
    }

    private void Clear()
    {
        // Nothing to remove when no taskbar is shown.
        if (_picture == null) return;
        _layer.RemoveVisual(_picture.Visual);
        _picture.Dispose();
        _picture = null;
    }

    public void Dispose()
    {
        // The picture is disposed without being removed from the layer, since the layer goes with
        // it.
        _picture?.Dispose();
        _layer.Dispose();
    }
}

/// Pixels captured of a monitor's taskbar, drawn into a visual of their own.
///
/// The picture carries the capture, and the holder compares captures by reference.
internal sealed class TaskbarPicture : IDisposable
{
    public TaskbarCapture Capture { get; }
    private readonly IDCompositionVisual _visual;
    private readonly IDCompositionSurface _surface;

    public IDCompositionVisual Visual => _visual;

    private TaskbarPicture(TaskbarCapture capture, IDCompositionVisual visual, IDCompositionSurface surface)
    {
        Capture = capture;
        _visual = visual;
        _surface = surface;
    }

    public static TaskbarPicture Of(TaskbarCapture capture, CompositionDevice compositionDevice)
    {
        // The surface holds a copy made from the capture's pixels at the time of the call.
        var surface = compositionDevice.CreateSurfaceFromPixels(capture.Pixels);
        var visual = compositionDevice.CreateVisual();
        visual.SetContent(surface);
        return new TaskbarPicture(capture, visual, surface);
    }

    /// Where the taskbar sits within its monitor, the same place it occupies on the screen.
    public void PlaceWithinMonitor(Monitor monitor)
    {
        // Offsets are relative to the monitor, e.g. a taskbar at top 1040 on a monitor at top 0
        // lands 1040 down.
        _visual.SetOffsetX((float)(Capture.Bounds.Left - monitor.Bounds.Left));
        _visual.SetOffsetY((float)(Capture.Bounds.Top - monitor.Bounds.Top));
    }

    public void Dispose()
    {
        // The visual is disposed before the surface it shows.
        _visual.Dispose();
        _surface.Dispose();
    }
}
