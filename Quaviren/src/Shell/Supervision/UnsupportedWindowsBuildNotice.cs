/*
 * Shows a modal warning message box with no owner window, saying this Windows version lacks the
 * virtual-desktop features the app needs and that it has not started.
 */
using Quaviren.Foundation;

using Vanara.PInvoke;

namespace Quaviren.Shell.Supervision;

[AntiCorruptionLayer]
internal static class UnsupportedWindowsBuildNotice
{
	public static void Show() =>
		User32.MessageBox(
			HWND.NULL,
			"Quaviren can't run on this version of Windows.\n\n" +
			"It needs Windows 10 version 22H2, or Windows 11 version 22H2 or newer. The virtual-desktop features Quaviren is built on aren't available on this PC's version of Windows, so Quaviren has not started.",
			"Quaviren",
			User32.MB_FLAGS.MB_ICONWARNING | User32.MB_FLAGS.MB_OK);
}
