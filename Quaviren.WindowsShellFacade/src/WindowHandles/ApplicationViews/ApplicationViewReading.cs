using Vanara.PInvoke;

namespace Quaviren.WindowsShellFacade.WindowHandles.ApplicationViews;

/// <summary>
/// Immutable snapshot of an application view: a top-level window paired with the virtual-desktop id it was
/// read from. Records the desktop id <i>at read time</i> only. It never reaches back into the system, so it is
/// safe to hold, copy, and forward like any other value.
/// </summary>
/// <param name="Window">The application window the view belongs to.</param>
/// <param name="DesktopId">
/// The GUID of the virtual desktop the view was read from. Valid only as of that read; re-read
/// for an authoritative answer.
/// </param>
public readonly record struct ApplicationViewReading(WindowHandle Window, Guid DesktopId);
