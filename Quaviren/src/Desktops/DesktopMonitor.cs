/*
 * Views one desktop through one monitor: it passes on the desktop's windows and background
 * unchanged and picks the taskbar that covers the monitor.
 */
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Desktops.Windows;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Desktops;

public sealed class DesktopMonitor(Desktop desktop, Monitor monitor)
{
	public Desktop Desktop { get; } = desktop;

	public Monitor Monitor { get; } = monitor;

	public IReadOnlyList<ManagedWindow> Windows => Desktop.Windows();

	public DesktopBackground Background => Desktop.Background;

	/// <summary>
	/// Takes the first taskbar whose bounds overlap the monitor by a positive area; one that only
	/// touches an edge has zero area and is skipped, and null is returned when none overlaps.
	/// </summary>
	public TaskbarCapture? Taskbar => Desktop.Taskbars
		.FirstOrDefault(taskbar => taskbar.Bounds.IntersectionArea(Monitor.Bounds) > 0);
}
