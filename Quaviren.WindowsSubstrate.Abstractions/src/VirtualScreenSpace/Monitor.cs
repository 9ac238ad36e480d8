namespace Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

/// <summary>
/// One display: its whole rectangle and the part of it left for windows (without the taskbar).
/// </summary>
public sealed record Monitor(ScreenRect Bounds, ScreenRect WorkArea, bool IsPrimary);
