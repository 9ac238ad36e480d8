using Quaviren.Windowing;
using System;

namespace Quaviren.Desktops.Windows;

internal sealed partial class ForegroundActivator : IDisposable
{
	private readonly ForegroundFootholdWindow _foothold;

	public ForegroundActivator()
	{
		// Created on the apartment thread, which owns the foothold window for its whole life.
		_foothold = App.ApartmentThread.Run(() => new ForegroundFootholdWindowClass().CreateOffScreen());
	}
}

// Off-screen, one pixel, STATIC: everything the foothold needs, and nothing a user could
// ever mistake for a window.
internal sealed class ForegroundFootholdWindow(Vanara.PInvoke.User32.SafeHWND handle) : StaticWindow(handle);

internal sealed class ForegroundFootholdWindowClass : NativeWindowClass<ForegroundFootholdWindow>
{
	protected override string ClassName => "STATIC";

	protected override WindowStyles Styles => new(
		// WS_POPUP | WS_VISIBLE: top-level, no caption, no frame, enabled.
		unchecked((Vanara.PInvoke.User32.WindowStyles)0x9000_0000),
		// WS_EX_TOOLWINDOW: belongs on no taskbar and in no Alt+Tab list.
		Vanara.PInvoke.User32.WindowStylesEx.WS_EX_TOOLWINDOW);

	protected override ForegroundFootholdWindow NewWindow(Vanara.PInvoke.User32.SafeHWND handle) => new(handle);

	/// <summary>
	/// At −30,000 the window lies far beyond any ordinary monitor layout while still being a
	/// visible top-level window.
	/// </summary>
	public ForegroundFootholdWindow CreateOffScreen() =>
		Create(null, X: -30_000, Y: -30_000, Width: 1, Height: 1);
}
