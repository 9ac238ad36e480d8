using Avalonia.Controls;
using Avalonia.Threading;
using Quaviren.Geometry;
using Quaviren.Interop;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;

namespace Quaviren.Dev;

/// <summary>
/// The harness's capture loop. Like <see cref="HarnessLog"/>, it polls a trigger file; when the
/// trigger appears it brings the window to the foreground and, on the next tick, writes the
/// screen area to <c>capture.png</c>.
/// </summary>
internal sealed class TriggerFileCapturePump
{
    private static readonly string TriggerPath = Path.Combine(AppContext.BaseDirectory, "capture.trigger");
    private static readonly string CapturePath = Path.Combine(AppContext.BaseDirectory, "capture.png");

    /// <summary>
    /// <paramref name="area"/> is the screen region the capture reproduces.
    /// </summary>
    public static void Start(Window window, ScreenRect area) =>
        Start(() => window.TryGetPlatformHandle() is { HandleDescriptor: "HWND" } native ? (WindowHandle)new HWND(native.Handle) : null, area);

    /// <summary>
    /// The handle-taking form exists for a window that isn't an Avalonia <see cref="Window"/>.
    /// </summary>
    public static void Start(WindowHandle window, ScreenRect area) =>
        Start(() => window, area);

    private static void Start(Func<WindowHandle?> window, ScreenRect area)
    {
        var pump = new TriggerFileCapturePump(window, area);
        // Polling every 250 ms means a trigger is noticed within a quarter second, and the capture
        // follows one tick later.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) => pump.Tick();
        timer.Start();
    }

    private readonly Func<WindowHandle?> _window;
    private readonly ScreenRect _area;
    private bool _armed;

    private TriggerFileCapturePump(Func<WindowHandle?> window, ScreenRect area)
    {
        _window = window;
        _area = area;
    }

    private void Tick()
    {
        // The capture runs one tick after the window was brought forward, which gives it roughly
        // 250 ms to come to the front and repaint before the screen is read.
        if (_armed)
        {
            ScreenCapture.CaptureToPng(_area, CapturePath);
            // Disarming after the capture means one trigger produces exactly one capture.
            _armed = false;
            return;
        }

        if (!File.Exists(TriggerPath))
        {
            return;
        }

        try
        {
            // The trigger is deleted before the capture so that the next tick does not fire it
            // again.
            File.Delete(TriggerPath);
        }
        catch (IOException cause) when ((cause.HResult & 0xFFFF) == Win32Error.ERROR_SHARING_VIOLATION)
        {
            // Another writer holds the trigger; the capture goes ahead regardless.
        }

        // A window of another windowing platform, which the Windows shell doesn't know, can't be
        // brought forward; the screen is captured as it is.
        if (_window() is { } window) ForegroundForCapture.PinTopmostAndBringToForeground(window);
        _armed = true;
    }
}
