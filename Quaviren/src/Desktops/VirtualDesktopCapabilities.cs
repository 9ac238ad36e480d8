using System;

namespace Quaviren.Desktops;

// What the virtual-desktop support on this machine can do, decided once from the OS build.
// Full Windows 11 builds get every desktop feature; the supported Windows 10 builds get
// the grid without naming or per-desktop wallpaper. Anything else is unsupported.
internal sealed class VirtualDesktopCapabilities
{
	private const int FirstWindows11WithFullDesktopCom = 22621;
	private const int Windows10TerminalBuild = 19045;           // the last Windows 10 build
	private const int FirstWindows11Build = 22000;

	private readonly int _osBuild;

	/// <summary>
	/// Reads the build number, which is the third part of the OS version.
	/// </summary>
	public static VirtualDesktopCapabilities ForThisMachine() =>
		new(Environment.OSVersion.Version.Build);

	public VirtualDesktopCapabilities(int osBuild) => _osBuild = osBuild;

	public bool IsSupported => IsFullWindows11Com || IsSupportedWindows10;

	// Naming and per-desktop wallpaper are live only on the full Windows 11 builds.
	public bool CanName => IsFullWindows11Com;
	public bool CanSetPerDesktopWallpaper => IsFullWindows11Com;

	/// <summary>
	/// Open-ended: every build from 22621 upward gets the full feature set.
	/// </summary>
	private bool IsFullWindows11Com => _osBuild >= FirstWindows11WithFullDesktopCom;

	/// <summary>
	/// Builds 19045 up to but not including 22000 count as supported Windows 10; 19044 and below,
	/// and 22000 to 22620, are unsupported.
	/// </summary>
	private bool IsSupportedWindows10 =>
		_osBuild is >= Windows10TerminalBuild and < FirstWindows11Build;
}
