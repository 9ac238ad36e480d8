using Quaviren.Interop;
using Quaviren.Windowing;
using ScreenRect = Quaviren.Geometry.VirtualScreenSpace.ScreenRect;

namespace Quaviren.Desktops.Windows;

// The pixels of one taskbar, premultiplied BGRA, and the screen region they came from.
public sealed class TaskbarCapture
{
	public TaskbarCapture(ScreenRect region, byte[] pixels)
	{
		Region = region;
		Pixels = pixels;
	}

	/// <summary>
	/// Bounds is read twice, and the pixels come from the screen at call time, so the taskbar must
	/// be showing.
	/// </summary>
	public static TaskbarCapture Of(Taskbar taskbar) =>
		new(taskbar.Bounds, ScreenCapture.PremultipliedBgra(taskbar.Bounds));

	public ScreenRect Region { get; }

	public byte[] Pixels { get; }

	/// <summary>
	/// Truncates any fractional size; Pixels is expected to hold Width × Height × 4 bytes.
	/// </summary>
	public int Width => (int)Region.Width;

	public int Height => (int)Region.Height;
}
