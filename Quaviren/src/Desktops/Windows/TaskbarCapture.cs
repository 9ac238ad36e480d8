using Quaviren.Core.Windows.Registry.WindowsShellChrome;
using Quaviren.Interop;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Desktops.Windows;

// The pixels of one taskbar, premultiplied BGRA, and the screen region they came from.
public sealed class TaskbarCapture
{
	public TaskbarCapture(ScreenRect bounds, PremultipliedBgraPixelBuffer pixels)
	{
		Bounds = bounds;
		Pixels = pixels;
	}

	/// <summary>
	/// Bounds is read once, and the pixels come from the screen at call time, so the taskbar must
	/// be showing.
	/// </summary>
	public static TaskbarCapture Of(Taskbar taskbar)
	{
		var bounds = taskbar.Bounds;
		return new(bounds, ScreenCapture.PremultipliedBgra(bounds));
	}

	public ScreenRect Bounds { get; }

	public PremultipliedBgraPixelBuffer Pixels { get; }
}
