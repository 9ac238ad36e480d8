using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Backgrounds.Wallpapers.LiveWallpapers;
using Quaviren.Desktops.Windows;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;

namespace Quaviren.Desktops;

public sealed class DesktopMonitor(Desktop desktop, Monitor monitor)
{
	public Desktop Desktop { get; } = desktop;

	public Monitor Monitor { get; } = monitor;

	/// <summary>
	/// All windows of the desktop, across every monitor, not only those on this one.
	/// </summary>
	public IReadOnlyList<Quaviren.Windowing.Window> Windows => Desktop.Windows();

	public DesktopBackground Background => Desktop.Background;

	public ThirdPartyLiveWallpaper LiveWallpaper => Desktop.LiveWallpaper;

	public TaskbarCapture Taskbar => Desktop.Taskbars
		.FirstOrDefault(taskbar =>
		{
			ScreenRect r = taskbar.Region;

			// Picks the first taskbar that overlaps this monitor by any area; null when none does.
			return r.IntersectionArea(Monitor.Bounds) > 0;
		});
}
