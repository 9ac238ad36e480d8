namespace Quaviren.WindowsSubstrate.Abstractions.VirtualDesktops;

/// <summary>
/// What the OS reports about a virtual desktop, whether a Read or an event that just fired.
/// A record so that when the OS says nothing has changed, the observer can say so by value.
/// </summary>
public sealed record ObservedDesktop(DesktopId Id, string Name, string Wallpaper);
