using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.Dev;

/// <summary>
/// Puts the window to be captured on top of everything and in the foreground, so the screen the
/// capture reads shows it.
/// </summary>
internal static class ForegroundForCapture
{
    public static void PinTopmostAndBringToForeground(WindowHandle window)
    {
        window.PinTopmost();
        window.StartBringToForeground();
    }
}
